/*
 * An asynchronous event built from a time alone, with a fixed Alarm code, whose text is the time
 * followed by "AC Off".
 */
using System;

namespace TView
{
    public class TViewACOff : TViewAsynchronousEvent
    {
        #region Constants
        public static readonly Int16 Alarm = -32760;
        #endregion

        public TViewACOff(DateTime time) : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": AC Off";
        }
    }
}
