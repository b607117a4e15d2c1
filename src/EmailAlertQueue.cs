using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TView
{
    /// <summary>
    /// This class is a thread-safe email alert wrapper.
    /// In order to avoid freezing the application until transmission was complete, we have to create a new thread.
    /// Creating a thread per message could flood the server when the connection cannot be established, so
    /// messages are queued and sent one at a time by a single thread.
    /// </summary>
    public class EmailAlertQueue
    {
        private static object syncRoot = new object();
        /// <summary>
        /// The field is volatile so that the unlocked null check in Instance sees a fully
        /// constructed object.
        /// </summary>
        private static volatile EmailAlertQueue instance;

        /// <summary>
        /// Object used to sync threads
        /// </summary>
        private object sync;
        private Thread thread;
        private List<Message> messages;

        private EmailAlertQueue()
        {
            this.sync = new object();
            this.messages = new List<Message>();
            this.thread = null;
        }

        public static bool IsInitialized
        {
            get
            {
                return ( instance == null ) ? false : true; ;
            }
        }

        ///<summary> object singleton method </summary>
        public static EmailAlertQueue Instance
        {
            get
            {
                // Lazy instantiation with Double-checked Locking pattern
                // Do not lock unless necessary to prevent performance penalties
                if ( instance == null ) //Don't check for lock unless instance is destroyed
                {
                    lock ( syncRoot ) //Lock only occurs during creation...prevents performance penalties
                    {
                        if ( instance == null )
                        {
                            // Registration happens under the lock, so the shutdown callback is
                            // added exactly once.
                            instance = new EmailAlertQueue();
                            // This step must appear under the lock in case another thread is waiting
                            if ( instance != null ) TViewExit.AddCallback( new TViewExit.ShutdownCallbackDelegate( EmailAlertQueue.AbortIgnoreErrors ) );
                        }
                    }
                }
                return instance; //Return new object
            }
        }

        ///
        ///<summary> 
        /// Sends messages in the queue until it is empty.  Failed messages are re-queued
        /// until the retry limit is reached.
        ///</summary>
        private void SendMessages()
        {
            Message current;
            while ( true )
            {
                lock ( this.sync )
                {
                    // The queue was cleared.  Exit the message thread.
                    if ( this.messages.Count == 0 )
                    {
                        // The thread is cleared under the same lock that Add uses to check it. An
                        // Add that arrives after this point therefore starts a new sender, and a
                        // running sender never ends while messages are still queued.
                        thread = null;
                        return;
                    }

                    current = this.messages[0];
                    this.messages.RemoveAt( 0 );
                }
                // The message has already been removed from the queue, so it is handled outside
                // the lock by this thread alone.
                current.State = Message.MessageState.SENDING;
                try
                {
                    EmailAlertSingleton.Send( current.Body );
                    current.Sent = DateTime.Now;
                    current.State = Message.MessageState.SENT;
                }
                catch ( ThreadAbortException e )
                {
                    // An aborted send goes back on the queue so the message is not lost. The
                    // runtime rethrows ThreadAbortException at the end of this catch.
                    lock ( this.sync )
                    {
                        current.Retries += 1;
                        current.State = Message.MessageState.QUEUED;
                        this.messages.Add( current );
                    }
                    System.Console.WriteLine( e.Message );
                    // This thread was aborted.  Exit thread.
                    return;
                }
                catch ( Exception e )
                {
                    Debug.log( "Failed to send email alert on attempt " + current.Retries.ToString() + ": " + e.Message + Environment.NewLine + e.StackTrace );
                    // Retries starts at 0 and is checked before it is incremented, so with a
                    // setting of N a message gets N + 1 attempts. For example, N = 3 gives 4
                    // attempts.
                    if ( current.Retries >= TView.Properties.Settings.Default.EmailAlertRetries )
                    {
                        current.State = Message.MessageState.SEND_FAILED;
                        Debug.log( "Giving up" );
                    }
                    else
                    {
                        // re-queue at the end of the line
                        lock ( this.sync )
                        {
                            // A retry goes to the back of the queue with no delay, so other
                            // messages are sent between its attempts. This path does not apply the
                            // queue length limit.
                            current.Retries += 1;
                            current.State = Message.MessageState.QUEUED;
                            this.messages.Add( current );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a message to the queue.
        /// </summary>
        /// <param name="summary"></param>
        /// <param name="body"></param>
        private void Add( String summary, String body )
        {
            Message message = new Message( summary, body );
            // Only this overload records the message in EmailAlertLog. Messages passed in directly
            // are not logged here.
            EmailAlertLog.add( message );
            this.Add( message );
        }

        /// <summary>
        /// Adds a message to the queue.
        /// </summary>
        /// <param name="message"></param>
        private void Add( Message message )
        {
            Debug.status( "Sending email alert." );
            // The check is Count > limit, so the queue holds up to limit + 1 messages. For
            // example, with a limit of 10 the 11th message is accepted and the 12th is dropped.
            lock ( this.sync )
            {
                // dump all messages after queue is filled
                if ( this.messages.Count > TView.Properties.Settings.Default.EmailAlertQueueLength )
                {
                    message.State = Message.MessageState.QUEUE_FAILED;
                    Debug.log( "Cannot add another email alert, current message queue length exceeded " + TView.Properties.Settings.Default.EmailAlertQueueLength.ToString() + ".  Alert dropped!!!" );
                    return;
                }
                message.State = Message.MessageState.QUEUED;
                this.messages.Add( message );

                // if there is no thread to send messages, start it
                if ( this.thread == null )
                {
                    // The thread is started under the lock, so at most one sender runs at a time.
                    this.thread = new Thread( new ThreadStart( SendMessages ) );
                    // send the message
                    this.thread.Start();
                }
            }
        }

        /// <summary>
        /// Adds a message to the queue.
        /// </summary>
        /// <param name="summary"></param>
        /// <param name="body"></param>
        public static void AddMessage( String summary, String body )
        {
            // When alerts are disabled, messages are discarded with no state change and nothing is
            // logged.
            if ( EmailAlertSingleton.Instance.AlertsEnabled ) Instance.Add( summary, body );
        }

        public static void AddMessage( Message message )
        {
            if ( EmailAlertSingleton.Instance.AlertsEnabled ) Instance.Add( message );
        }

        /// <summary>
        /// This is a thread-safe method to clear all messages from the queue and kill 
        /// the thread.
        /// </summary>
        public static void Abort()
        {
            // Instance creates the singleton if it does not exist yet, so calling Abort before any
            // message still creates the queue and registers the callback.
            lock ( Instance.sync )
            {
                Instance.messages.Clear();
                if ( Instance.thread != null )
                {
                    Instance.thread.Abort();
                    // This waits at most 3000 ms for the sender to stop.
                    Instance.thread.Join( 3000 );
                    Instance.thread = null;
                }
            }
        }

        /// <summary>
        /// Calls Abort and ignores any errors it throws.
        /// 
        /// This method should be used at the end of the program!!!
        /// </summary>
        public static void AbortIgnoreErrors()
        {
            try
            {
                EmailAlertQueue.Abort();
            }
            catch ( Exception e )
            {
                Console.Write( e.Message + Environment.NewLine + e.StackTrace );
            }
        }

        /// <summary>
        /// This class is the container for the fields that are to be sent to the SmtpClient.
        /// 
        /// It also contains member variables to the SMTP email alert log.
        /// </summary>
        public class Message 
        {
            public enum MessageState
            {
                INIT = 0x00,
                //
                // The download attempt is queued.  It will not begin until the prior thread has timed out.
                //
                DOWNLOAD_QUEUED = 0x01,
                //
                // Coefficients are being downloaded so that we may attach calibrated data to the email.
                //
                DOWNLOADING = 0x02,
                /// <summary>
                /// The numeric values are explicit, so reordering the members does not change the
                /// stored values.
                /// </summary>
                QUEUED = 0x03,
                QUEUE_FAILED = 0x04,
                SENDING = 0x05,
                SENT = 0x06,
                SEND_FAILED = 0x07
            }
            private MessageState state;
            private String summary;
            private String body;
            private Int32 retries;
            private DateTime sent;
        
            //
            // This constructor is only used for log inheritance
            //
            protected Message() 
            {
                // Subclasses fill in summary and body afterwards through set_summary and set_body.
                this.state = MessageState.INIT;
                this.summary = "";
                this.body = "";
                this.retries = 0;
                // Sent holds the creation time until a successful send overwrites it.
                this.sent = DateTime.Now;
            }
            protected void set_summary( String summary )
            {
                this.summary = summary;
            }
            protected void set_body( String body )
            {
                this.body = body;
            }
            public Message( String summary, String body ) 
            {
                this.state = MessageState.INIT;
                this.summary = summary;
                this.body = body;
                this.retries = 0;
                this.sent = DateTime.Now;
            }
            public String Summary
            {
                get { return this.summary; }
            }
            public String Body
            {
                get { return this.body; }
            }
            public MessageState State
            {
                get { return this.state; }
                set { this.state = value; }
            }
            public DateTime Sent
            {
                get { return this.sent; }
                set { this.sent = value; }
            }
            public Int32 Retries
            {
                get { return this.retries; }
                set { this.retries = value; }
            }
        }
    }
}
