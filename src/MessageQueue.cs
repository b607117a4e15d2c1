/*
 * Keeps one process-wide first-in, first-out list of Message objects and hands each message to the
 * registered receivers. AddMessage appends to the list under a lock on it, then drains the list on
 * the calling thread. SetReceiver adds a handler and drains whatever was queued before any handler
 * existed. While no receiver is registered, draining stops and messages wait instead of being
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TView
{
    public class MessageQueue
    {

        #region private static
        private static volatile MessageQueue instance;
        private static object syncRoot = new Object ();
        #endregion

        // the event and associated delegate
        public delegate void MessageReceivedDelegate (Message message);

        #region private
        private List<Message> _messages;
        #endregion

        #region private events
        private event MessageReceivedDelegate MessageReceived;
        #endregion

        #region public
        public static bool IsInitialized
        {
            get
            {
                bool isloaded;
                isloaded = MessageQueue.instance != null;
                return isloaded;
            }
        }

        /// <summary>
        /// Creates the queue on first use with double-checked locking; the volatile field lets the
        /// unlocked null check see the assigned object.
        /// </summary>
        public static MessageQueue Instance
        {
            get
            {
                // it's not illegal to cross reference static variables
                // in the constructor function.  It will not cause a loop.
                if (MessageQueue.instance == null)
                {
                    lock (MessageQueue.syncRoot)
                    {
                        if (MessageQueue.instance == null)
                            MessageQueue.instance = new MessageQueue ();
                    }
                }
                return MessageQueue.instance;
            }
        }
        #endregion

        #region constructor
        private MessageQueue ()
        {
            _messages = new List<Message> ();
            MessageReceived = null;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Takes messages from the front one at a time and releases the list lock while the
        /// receiver runs, so a handler can add messages from this thread or another. The flag
        /// records whether the lock is held, so finally exits only then, including when a handler
        /// throws while the lock is released.
        /// </summary>
        private void ProcessMessages ()
        {
            Monitor.Enter (MessageQueue.Instance._messages);
            bool monitorIsEntered = true;
            try
            {
                while (MessageQueue.Instance._messages.Count > 0)
                {
                    if (MessageQueue.Instance.MessageReceived == null)
                        break;
                    Message message = MessageQueue.Instance._messages[0];
                    MessageQueue.Instance._messages.RemoveAt (0);
                    Monitor.Exit (MessageQueue.Instance._messages);
                    monitorIsEntered = false;
                    MessageQueue.Instance.MessageReceived (message);
                    Monitor.Enter (MessageQueue.Instance._messages);
                    monitorIsEntered = true;
                }
            }
            finally
            {
              if (monitorIsEntered) Monitor.Exit (MessageQueue.Instance._messages);
            }
        }
        #endregion

        #region public methods
        public static void AddMessage (Message message)
        {
            bool monitorIsEntered = false;
            try
            {
                Monitor.Enter (MessageQueue.Instance._messages, ref monitorIsEntered);
                MessageQueue.Instance._messages.Add (message);
            }
            finally
            {
                if (monitorIsEntered) Monitor.Exit (MessageQueue.Instance._messages);
            }
                // The drain runs after the add lock is released. A receiver that calls AddMessage
                // starts a nested drain of the rest of the list before the outer loop resumes.
                Instance.ProcessMessages ();
        }

        public static void SetReceiver (MessageReceivedDelegate message_received)
        {
            // Handlers accumulate on the multicast event, so each message goes to all of them.
            // Registering the same delegate twice delivers each message to it twice.
            Instance.MessageReceived += message_received;
            Instance.ProcessMessages ();
        }
        #endregion
    }
}
