/*
 * Turns an exception into a localized, user-facing message. It first matches the exception's type
 * and runtime message text against known cases. It then falls back to a shared core helper, and
 * finally to the caller's default or a generic failure string.
 */
using System.IO;
using System.IO.Ports;
using CoreLib.Exceptions;

namespace ValmeTor.Exceptions;
internal static class ExceptionsHelper {
    public static string GetFriendlyError(this Exception exception, string? defaultMessage = null)
    {
        switch (exception)
        {
            case InvalidDataException:
                return Resources.Language.Resources.Err_File_Format_Invalid;
            case ArgumentOutOfRangeException when exception.Message.Contains("DateTime"):
                return Resources.Language.Resources.Err_Datetime_Format_Invalid;
            // These guards compare against exact English runtime message text, so a differently
            // worded message skips its case.
            case NotSupportedException when exception.Message == "point not writable":
                return Resources.Language.Resources.Err_Write_Error;
            case InvalidCastException when exception.Message == "Unable to cast object of type 'System.Double' to type 'System.TimeOnly'.":
                return Resources.Language.Resources.Err_Datetime_Format_Invalid;
            case InvalidCastException when exception.Message == "Unable to cast object of type 'System.Double' to type 'System.DateTime'.":
                return Resources.Language.Resources.Err_Datetime_Format_Invalid;
            case OverflowException when exception.Message.Contains("Value was either too large or too small for"):
                return Resources.Language.Resources.Err_Value_Format_Overflow;
            case UnauthorizedAccessException when exception.Message.StartsWith("Access to the path") &&
                                                  exception.Message.EndsWith("is denied."):
            {
                // For "Access to the path 'COM3' is denied.", cutting the prefix and then the last
                // 10 characters leaves " 'COM3' ", with spaces and quotes kept.
                var name = exception.Message.Substring("Access to the path".Length)[..^"is denied.".Length];
                return string.Format(Resources.Language.Resources.Err_Open_Port_Denied, name);
            }
            case IOException when exception.Message.Contains("because it is being used by another process."):
                return Resources.Language.Resources.Err_File_Be_Using;
            case ArgumentException when exception.Message.Contains("The output byte buffer is too small to contain the encoded data"):
                return Resources.Language.Resources.Err_Data_Length_Overflow;
            case VerifyException verifyException:
                // With a null Name the switch breaks and the exception goes to the core helper.
                if (verifyException.Name != null) return verifyException.Name + " " + verifyException.Message;
                break;
        }

        // friendly tells whether the core helper recognised the exception; if it did not, desc is
        // dropped and the default message is used.
        var desc = ExceptionsHelperCore.GetFriendlyError(exception, out var friendly);

        return friendly
            ? desc
            : (defaultMessage ?? Resources.Language.Resources.Msg_Failed);
    }
}
