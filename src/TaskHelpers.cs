/*
 * Task continuations that log fire-and-forget work, and that stop waiting on a task once a token
 * is cancelled. The public WithCancellation overloads share one private helper and pass it a
 * function that produces the result after the task has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    public static class TaskHelpers
    {
        public static Task LogBackgroundTaskResult(this Task task, ILogger logger)
        {
            // Runs synchronously on the completing thread: cancellation logs a warning, a fault
            // logs the exception, and success logs nothing.
            return task.ContinueWith(t =>
            {
                if (t.IsCanceled)
                {
                    logger.Warning("Background task was cancelled");
                }
                else if (task.IsFaulted)
                {
                    logger.Error(task.Exception, "Exception in background task");
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            return task.WithCancellation(cancellationToken, () => task.Result);
        }

        public static Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            return task.WithCancellation(cancellationToken, () => true);
        }

        private static async Task<T> WithCancellation<T>(this Task task, CancellationToken cancellationToken, Func<T> resultFunc)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Cancelling the token completes tcs, which ends the WhenAny wait; the original task
            // keeps running and is not cancelled.
            using (var registration = cancellationToken.Register(() => tcs.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, tcs.Task).ConfigureAwait(false) == task)
                {
                    // Awaiting the finished task rethrows its fault or cancellation, so resultFunc
                    // runs only after success.
                    await task.ConfigureAwait(false);
                    return resultFunc();
                }

                throw new OperationCanceledException(cancellationToken);
            }
        }
    }
}
