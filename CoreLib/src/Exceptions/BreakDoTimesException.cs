/*
 * Wraps another exception under a fixed message and re-exposes it through a property that hides
 * the base InnerException.
 */
using System;

namespace CoreLib.Exceptions
{
    [Serializable]
    public class BreakDoTimesException : Exception
    {
        public BreakDoTimesException(Exception inner)
           : base("break try loop", inner)
        {
            this.InnerException = inner;
        }

        public new Exception InnerException { get; }
    }
}
