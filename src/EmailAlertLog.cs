/*
 * Keeps the most recent 100 email alerts in memory behind a lazily created singleton. Each alert
 * wraps either an alarm or a queue message and records when it was logged. The static add
 * overloads append under a lock and drop the oldest entries past 100. apply_operator hands every
 * stored alert, oldest first, to a caller-supplied Operator while holding the same lock.
 */
using System;
using System.Collections.Generic;

namespace TView
{
    internal class EmailAlertLog
    {
        /// <summary>
        /// Each constructor fills exactly one of Alarm and Message and leaves the other null;
        /// AddedDateTime is the local time at construction.
        /// </summary>
        public class Alert
        {
            private DateTime _added;

            private EmailAlertAlarmQueue.Alarm _alarm_alert;
            private EmailAlertQueue.Message _message;

            public Alert(EmailAlertAlarmQueue.Alarm alarm_alert)
            {
                _added = DateTime.Now;
                _alarm_alert = alarm_alert;
                _message = null;
            }

            public Alert(EmailAlertQueue.Message message)
            {
                _added = DateTime.Now;
                _alarm_alert = null;
                _message = message;
            }

            public EmailAlertAlarmQueue.Alarm Alarm
            {
                get
                {
                    return _alarm_alert;
                }
            }

            public EmailAlertQueue.Message Message
            {
                get
                {
                    return _message;
                }
            }

            public DateTime AddedDateTime
            {
                get
                {
                    return _added;
                }
            }
        }

        public abstract class Operator
        {
            /// <summary>
            /// Called once per stored alert inside the log's lock; adding to the log from here
            /// would change the list during its foreach, which throws InvalidOperationException.
            /// </summary>
            public abstract void apply(Alert alert);
        }

        private static object syncRoot = new Object();

        private List<Alert> _alerts;

        private static volatile EmailAlertLog instance;

        private EmailAlertLog()
        {
            _alerts = new List<Alert>();
        }

        public static bool IsInitialized
        {
            get
            {
                return instance != null;
            }
        }

        public static EmailAlertLog Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new EmailAlertLog();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Instance is fetched before taking syncRoot, the same lock Instance uses on first
        /// creation. With 100 entries, adding a 101st removes the oldest, so the count is never
        /// above 100 after the call.
        /// </summary>
        public static void add(EmailAlertAlarmQueue.Alarm alarm)
        {
            EmailAlertLog log = EmailAlertLog.Instance;

            lock (syncRoot)
            {
                log._alerts.Add(new Alert(alarm));

                while (log._alerts.Count > 100)
                    log._alerts.RemoveAt(0);
            }
        }

        public static void add(EmailAlertQueue.Message message)
        {
            EmailAlertLog log = EmailAlertLog.Instance;

            lock (syncRoot)
            {
                log._alerts.Add(new Alert(message));

                while (log._alerts.Count > 100)
                    log._alerts.RemoveAt(0);
            }
        }

        public static void apply_operator(Operator op)
        {
            EmailAlertLog log = EmailAlertLog.Instance;

            lock (syncRoot)
            {
                foreach (Alert alert in log._alerts)
                    op.apply(alert);
            }
        }
    }
}
