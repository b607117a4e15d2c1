/*
 * Declares an exception type with only a parameterless constructor and no extra data.
 */
using System;

namespace TView
{
    public class TViewStreamTimeoutException : Exception
    {
        public TViewStreamTimeoutException()
        {
        }
    }
}
