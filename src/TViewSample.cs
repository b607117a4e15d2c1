using System;
using System.Collections;

namespace TView
{
    /// <summary>
    /// Class holding a sample with several channels.
    /// </summary>
    public class TViewSample : TViewItem, IEnumerable
    {
        private TViewValue[] sample;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="sample">The sample values.</param>
        public TViewSample(double[] sample)
        {
            // Each value is wrapped in a new TViewValue, so later changes to the caller's array do
            // not reach this sample. A null array throws here.
            this.sample = new TViewValue[sample.GetLength(0)];
            for (int i = 0; i < sample.GetLength(0); i++)
                this.sample[i] = new TViewValue(sample[i]);
        }
        
        /// <summary>
        /// The index is the channel number, starting at zero. It is checked only by the array
        /// bounds, so an index outside the channel count throws.
        /// </summary>
        public TViewValue this[int index]
        {
        	get
        	{
        		return sample[index];
        	}
        	set
        	{
        		sample[index] = value;
        	}
        }
        
        /// <summary>
        /// Yields the values in channel order, the same order the indexer uses.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
       		foreach (TViewValue v in sample)
       			yield return v;
        }

        /// <summary>
        /// Outputs the sample as a text string.
        /// </summary>
        /// <returns>A text string.</returns>
        public override string ToString()
        {
            string s = "";
            // Assumes at least one channel. With an empty sample the last index is -1 and the call
            // throws instead of returning an empty string.
            for (int i = 0; i < this.sample.Length-1; i++)
                s += string.Format("{0:0.00}", sample[i])+", ";
            // The last channel is appended outside the loop so the text has separators only
            // between values, with no trailing ", ".
            s += string.Format("{0:0.00}", sample[this.sample.Length-1]);

            return s;
        }
    }

    /// <summary>
    /// Class holding a missing sample.
    /// </summary>
    public class TViewMissingSample : TViewItem
    {
        private int error_code;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="error_code">The error code associated with the missing sample.</param>
        public TViewMissingSample(int error_code)
        {
            this.error_code = error_code;
        }

        /// <summary>
        /// Role! GETTER
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return error_code;
            }
        }

        /// <summary>
        /// Outputs the missing sample as a text string.
        /// </summary>
        /// <returns>A text string.</returns>
        public override string ToString()
        {
            // The code is printed as the raw integer. It is not translated into a message here.
            return "Missing Sample, error code " + ErrorCode.ToString();
        }
    }

    /// <summary>
    /// Class holding an event that happens outside of the sample frequency, such as start of a test.
    /// </summary>
    public class TViewAsynchronousEvent : TViewItem
    {
        private DateTime time;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="time"></param>
        protected TViewAsynchronousEvent(DateTime time)
        {
            this.time = time;
        }

        /// <summary>
        /// Role! GETSET
        /// </summary>
        public DateTime Time
        {
            get
            {
                return time;
            }
            set
            {
                this.time = value;
            }
        }
    }

    /// <summary>
    /// Class derived from an asynchronous event, holding informtion about the start of an alarm.
    /// </summary>
    public class TViewAlarmStart : TViewAsynchronousEvent
    {
        /// <summary>
        /// Set only by the constructor. Events that carry a channel cannot be moved to another
        /// channel afterwards.
        /// </summary>
        private int channel;
        
        /// <summary>
        /// Role! GETTER
        /// </summary>
        public int Channel
        {
        	get
        	{
        		return channel;
        	}
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">The time of the event.</param>
        /// <param name="channel">The channel of the event.</param>
        public TViewAlarmStart(DateTime time, int channel) : base(time)
        {
            this.channel = channel;
        }

        /// <summary>
        /// Outputs the TViewAlarmStart as a text string.
        /// </summary>
        /// <returns>A text string.</returns>
        public override string ToString()
        {
            // Time.ToString() uses the current culture, so the same event reads differently on
            // machines with different regional settings.
            return Time.ToString() + ": Alarm start on channel "+channel.ToString();
        }
    }

    /// <summary>
    /// Class derived from an asynchronous event, holding informtion about the end of an alarm.
    /// </summary>
    public class TViewAlarmEnd : TViewAsynchronousEvent
    {
        
        /// <summary>
        /// Set only by the constructor, as in TViewAlarmStart. This lets an end be paired with its
        /// start by comparing channels.
        /// </summary>
        private int channel;
        
        /// <summary>
        /// Role! GETTER
        /// </summary>
        public int Channel {
        	get {
        		return channel;
        	}
        }
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">The time of the event.</param>
        /// <param name="channel">The channel of the event.</param>
        public TViewAlarmEnd(DateTime time, int channel) : base(time)
        {
            this.channel = channel;
        }

        /// <summary>
        /// Outputs the TViewAlarmEnd as a text string.
        /// </summary>
        /// <returns>A text string.</returns>
        public override string ToString()
        {
            return Time.ToString() + ": Alarm end on channel "+channel.ToString();
        }
    }

    /// <summary>
    /// Class derived from an asynchronous event, holding informtion about the start of a test.
    /// </summary>
    public class TViewTestStart : TViewAsynchronousEvent
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">The time of the event</param>
        public TViewTestStart(DateTime time) : base(time)
        {
        }

        /// <summary>
        /// Outputs the TViewTestStart as a text string.
        /// </summary>
        /// <returns>A text string.</returns>
        public override string ToString()
        {
            return Time.ToString() + ": Test start";
        }
    }

    /// <summary>
    /// Class derived from an asynchronous event, holding informtion about the end of a test.
    /// </summary>
    public class TViewTestEnd : TViewAsynchronousEvent
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">The time of the event</param>
        public TViewTestEnd(DateTime time) : base(time)
        {
        }

        /// <summary>
        /// Outputs the TViewTestEnd as a text string.
        /// </summary>
        /// <returns>A text string.</returns>
        public override string ToString()
        {
            return Time.ToString() + ": Test end";
        }
    }

    /// <summary>
    /// Class derived from an asynchronous event, holding informtion about a sensor change.
    /// </summary>
    public class TViewSensorChange : TViewAsynchronousEvent
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">The time of the event.</param>
        public TViewSensorChange(DateTime time) : base(time)
        {
        }

        /// <summary>
        /// Outputs the TViewSensorChange as a text string.
        /// </summary>
        /// <returns>A text string.</returns>
        public override string ToString()
        {
            return Time.ToString() + ": New sensor";
        }
    }
}
