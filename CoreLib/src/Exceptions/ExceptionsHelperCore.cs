/*
 * Turns an exception into a message fit for users and reports whether its type was recognised. A
 * WebException is split further by its status. Other known types map to localized resource
 * strings, except VerifyException, whose own message is passed through. Anything else falls back
 * to the raw exception message, with matched set to false so callers can tell a mapped text from
 * the fallback.
 */
using System;
using System.Net;

namespace CoreLib.Exceptions
{
    using CoreLib.Resources.Language;

    public static class ExceptionsHelperCore
    {
        /// <summary>
        /// Pattern cases also match subclasses, so every OperationCanceledException-derived
        /// exception, such as TaskCanceledException, is reported as a timeout.
        /// </summary>
        public static string GetFriendlyError(Exception exception, out bool matched)
        {
            switch (exception)
            {
                case WebException webException:
                    matched = true;
                    return GetWebExceptionFriendlyError(webException);

                case RecordAlreadyExistException _:
                    matched = true;
                    return Resources.Error_Msg_Record_Already_Exist;

                case OperationCanceledException _:
                    matched = true;
                    return Resources.Error_Msg_TimeOut;

                // VerifyException text is shown as-is, so whatever is thrown through TH's guards
                // reaches the user unchanged.
                case VerifyException verifyException:
                    matched = true;
                    return verifyException.Message;

                default:
                    matched = false;
                    // A null exception also lands here, and reading Message on it throws instead
                    // of returning text.
                    return exception.Message;
            }
        }

        private static string GetWebExceptionFriendlyError(WebException exception)
        {
            // Only a timeout gets its own message. Every other status returns the generic request
            // error, including Success and any value not listed.
            switch (exception.Status)
            {
                case WebExceptionStatus.Timeout:
                    return Resources.Error_Msg_Request_TimeOut;

                case WebExceptionStatus.Success:
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.RequestCanceled:
                case WebExceptionStatus.ProtocolError:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.ServerProtocolViolation:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Pending:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.UnknownError:
                case WebExceptionStatus.MessageLengthLimitExceeded:
                case WebExceptionStatus.CacheEntryNotFound:
                case WebExceptionStatus.RequestProhibitedByCachePolicy:
                case WebExceptionStatus.RequestProhibitedByProxy:
                default:
                    return Resources.Error_Msg_Request_Error;
            }
        }
    }
}
