/*
 * An asynchronous event built from a time alone, with a fixed Alarm code, whose text form is the
 * time followed by "Last Review".
 */
using System;

namespace TView
{
    public class TViewLastReview : TViewAsynchronousEvent
    {
        #region Constants
        public static readonly Int16 Alarm = -32761;
        #endregion

        public TViewLastReview(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": Last Review";
        }
    }
}
