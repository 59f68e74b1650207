/*
 * Extension methods that attach continuations to a Task, running a success or a failure callback
 * depending on how the task ended. The returned task completes once the callback finishes and does
 * not rethrow the original exception, so observing a fault through these methods keeps it from
 * propagating. Cancellation goes down the failure path with a null exception, which is why the
 * handlers take Exception?.
 */
using System;
using System.Threading.Tasks;

namespace CoreLib.Utils;

public static class TaskExtension
{
    /// <summary>
    /// Swallows the outcome: the returned task completes successfully whether the source task
    /// succeeded, faulted or was cancelled.
    /// </summary>
    public static Task Coverup(this Task task)
    {
        return task.ContinueWith(t => { });
    }

    public static Task Coverup(this Task task, Action? f)
    {
        // The explicit null success callback together with the type of f picks the two-callback
        // overload of the same delegate kind.
        return task.Coverup(null, f);
    }

    public static Task Coverup(this Task task, Action? s, Action? f)
    {
        return task.ContinueWith(t =>
        {
            // Anything other than successful completion, including cancellation, runs the failure
            // callback.
            if (t.IsCompletedSuccessfully)
            {
                s?.Invoke();
            }
            else
            {
                f?.Invoke();
            }
        });
    }

    public static Task Coverup(this Task task, Action<Exception?>? f)
    {
        return task.Coverup(null, f);
    }

    public static Task Coverup(this Task task, Action? s, Action<Exception?>? f)
    {
        return task.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                s?.Invoke();
            }
            else
            {
                // t.Exception is the task's AggregateException when it faulted, and null when it
                // was cancelled.
                f?.Invoke(t.Exception);
            }
        });
    }

    public static Task Coverup(this Task task, Func<Task>? f)
    {
        return task.Coverup(null, f);
    }

    public static Task Coverup(this Task task, Func<Task>? s, Func<Task>? f)
    {
        // The async lambda makes ContinueWith return a Task<Task>. Unwrap yields a task that
        // completes only after the awaited callback finishes, and faults if that callback throws.
        return task.ContinueWith(async t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                if (s != null)
                {
                    await s.Invoke();
                }
            }
            else
            {
                if (f != null)
                {
                    await f.Invoke();
                }
            }
        }).Unwrap();
    }

    public static Task Coverup(this Task task, Func<Exception?, Task>? f)
    {
        return task.Coverup(null, f);
    }

    public static Task Coverup(this Task task, Func<Task>? s, Func<Exception?, Task>? f)
    {
        return task.ContinueWith(async t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                if (s != null)
                {
                    await s.Invoke();
                }
            }
            else
            {
                if (f != null)
                {
                    await f.Invoke(t.Exception);
                }
            }
        }).Unwrap();
    }

    public static Task Error(this Task task, Action<Exception?> f)
    {
        // Only a faulted task invokes f. Successful and cancelled tasks complete silently.
        return task.ContinueWith(t => { if (t.IsFaulted) f?.Invoke(t.Exception); });
    }

    public static Task OkError(this Task task, Action s, Action<Exception?> f)
    {
        return task.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                s?.Invoke();
            }
            else
            {
                f?.Invoke(t.Exception);
            }
        });
    }

    /// <summary>
    /// Maps the outcome to a result: s transforms a successful result, and f produces a fallback
    /// from the exception. When the matching callback is null, the continuation returns default.
    /// </summary>
    public static Task<TResult?> OkError<TResult>(this Task<TResult?> task, Func<TResult, TResult?>? s, Func<Exception?, TResult?>? f)
    {
        return task.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                if (s != null)
                {
                    return s.Invoke(t.Result);
                }

                return default;
            }
            else
            {
                if (f != null)
                {
                    return f.Invoke(t.Exception);
                }

                return default;
            }
        });
    }
}
