/*
 * An asynchronous event built from a time alone, with a fixed Alarm code, whose text is the time
 * followed by "Door Closed".
 */
using System;

namespace TView
{
    public class TViewDoorClosed : TViewAsynchronousEvent
    {
        #region Constants
        public static readonly Int16 Alarm = -32758;
        #endregion

        public TViewDoorClosed(DateTime time) : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": Door Closed";
        }
    }
}
