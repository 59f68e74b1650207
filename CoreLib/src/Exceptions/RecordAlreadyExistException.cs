/*
 * Signals that a record already exists; ExceptionsHelperCore swaps its text for a localized
 * message whatever was passed in.
 */
using System;

namespace CoreLib.Exceptions
{
    [Serializable]
    public class RecordAlreadyExistException : Exception
    {
        public RecordAlreadyExistException()
        {
        }

        public RecordAlreadyExistException(string message)
            : base(message)
        {
        }
    }
}
