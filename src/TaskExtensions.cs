using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    [ExcludeFromCodeCoverage]
    public static class TaskExtensions
    {
        /// <summary>
        /// Converts a <see cref="Task"/> to NET 4.5's version of the Asynchronous Programming Model.
        /// Pattern copied from https://msdn.microsoft.com/en-us/library/hh873178.aspx
        /// </summary>
        /// <param name="task">The task to be converted</param>
        /// <param name="callback">The callback that will be fired after the task completes</param>
        /// <param name="state">The object to hold state</param>
        /// <returns>A converted <see cref="Task"/> which mirrors the original</returns>
        public static Task ToApm(this Task task, AsyncCallback callback, object state)
        {
            // When the task already holds the caller's state, it can serve as the IAsyncResult
            // directly. The callback gets the task once it finishes.
            if (task.AsyncState == state)
            {
                if (callback != null)
                {
                    task.ContinueWith(_ => callback(task), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                }

                return task;
            }
            else
            {
                // Otherwise a proxy task carries the state, because AsyncState cannot be changed
                // after a task is created.
                var tcs = new TaskCompletionSource<bool>(state);
                task.ContinueWith(_ =>
                {
                    if (task.IsFaulted && task.Exception != null)
                    {
                        // The inner exceptions are passed on unwrapped, so the proxy faults the
                        // same way the original did.
                        tcs.TrySetException(task.Exception.InnerExceptions);
                    }  
                    else if (task.IsCanceled)
                    {
                        tcs.TrySetCanceled();
                    }
                    else
                    {
                        tcs.TrySetResult(true);
                    }

                    // The callback runs only after the proxy is completed, so EndXxx can read its
                    // outcome right away.
                    callback?.Invoke(tcs.Task);
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

                return tcs.Task;
            }
        }
    }
}
