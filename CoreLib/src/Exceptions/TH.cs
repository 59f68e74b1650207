/*
 * Argument guards that throw VerifyException.
 */
using System.Diagnostics.CodeAnalysis;

namespace CoreLib.Exceptions
{
    public static class TH
    {
        /// <summary>
        /// NotNull tells nullability analysis that the value is non-null after a normal return; the
        /// parameter name itself becomes the exception message.
        /// </summary>
        public static void CheckNull<T>([NotNull] T value, string paramName)
        {
            if (value is null)
            {
                throw new VerifyException(paramName);
            }
        }

        public static void CheckNullOrEmpty([NotNull] string value, string errorMessage)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new VerifyException(errorMessage);
            }
        }
    }
}
