/*
 * Exception for an external process run, whose message puts the labelled exit code, standard
 * output and error output on separate lines; the second constructor also keeps a causing
 * exception.
 */
using System;

namespace CoreLib.Exceptions
{
    [Serializable]
    public class ProcessOutputException : Exception
    {
        public ProcessOutputException(int exeCode, string output, string errOutput)
            : base(BuildMessage(exeCode, output, errOutput))
        {
        }

        public ProcessOutputException(int exeCode, string output, string errOutput, System.Exception inner)
            : base(BuildMessage(exeCode, output, errOutput), inner)
        {
        }

        /// <summary>
        /// Null output strings interpolate as empty text, and a newline also follows the error
        /// output.
        /// </summary>
        private static string BuildMessage(int exeCode, string output, string errOutput)
        {
            return $"Exitcode:{exeCode}{Environment.NewLine}Output:{output}{Environment.NewLine}errOutput:{errOutput}{Environment.NewLine}";
        }
    }
}
