using CoreLib.Exceptions;

namespace CoreLib.Utils
{
    public static class MethodExtensions
    {
        /// <summary>Runs the action and swallows any exception.</summary>
        public static void TryDo(Action action)
        {
            try
            {
                action();
            }
            catch
            {
            }
        }

        /// <summary>Awaits the function and swallows any exception.</summary>
        public static async Task TryDoAsync(Func<Task> func)
        {
            try
            {
                await func();
            }
            catch
            {
            }
        }

        /// <summary>Runs the action and returns its exception, or null when it succeeds.</summary>
        public static Exception? CatchError(Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Tries the function up to <paramref name="times"/> times. Each failure is reported with its
        /// attempt number (from 1); the last failure is rethrown. A BreakDoTimesException ends the
        /// retries at once and rethrows its inner exception; so does <paramref name="stop"/> returning
        /// true after a failure.
        /// </summary>
        public static async Task<T> DoTimes<T>(this Func<Task<T>> func, int times, Action<Exception, int>? onRetryError = null, Func<bool>? stop = null)
        {
            for (var i = 1; ; i++)
            {
                try
                {
                    return await func();
                }
                catch (BreakDoTimesException ex)
                {
                    onRetryError?.Invoke(ex.InnerException, i);
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
                catch (Exception ex)
                {
                    onRetryError?.Invoke(ex, i);
                    if (i >= times || (stop?.Invoke() ?? false))
                        throw;
                }
            }
        }

        public static Task DoTimes(this Func<Task> func, int times, Action<Exception, int>? onRetryError = null, Func<bool>? stop = null)
            => DoTimes<bool>(async () =>
            {
                await func();
                return true;
            }, times, onRetryError, stop);
    }
}
