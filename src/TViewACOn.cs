/*
 * An asynchronous event built from a time alone, with a fixed Alarm code, whose text is the time
 * followed by "AC On".
 */
using System;

namespace TView
{
    public class TViewACOn : TViewAsynchronousEvent
    {
        #region Constants
        public static readonly Int16 Alarm = -32759;
        #endregion

        public TViewACOn(DateTime time) : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": AC On";
        }
    }
}
