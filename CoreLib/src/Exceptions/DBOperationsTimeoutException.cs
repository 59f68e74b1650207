/*
 * Exception whose message prefixes the supplied name with a fixed timeout tag; the private
 * parameterless constructor forces callers to give a name.
 */
using System;

namespace CoreLib.Exceptions
{
    [Serializable]
    public class DBOperationsTimeoutException : Exception
    {
        private DBOperationsTimeoutException()
        {
        }


        public DBOperationsTimeoutException(string name)
            : base($"DBOperationsTimeout:{name}")
        {
        }
    }
}
