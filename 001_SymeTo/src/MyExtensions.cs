/*
 * Adds a timeout to any Task<TResult> by racing it against a delay. If the task finishes first,
 * its result is returned. Otherwise TimeoutException is thrown, and the original task keeps
 * running unobserved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SymeTo
{
    /* Timeout extension to a task */
    public static class MyExtensions
    {
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    // Cancelling stops the still-pending delay so its timer does not outlive the
                    // call.
                    timeoutCancellationTokenSource.Cancel();
                    return await task;  // Very important in order to propagate exceptions
                }
                else
                {
                    throw new TimeoutException("The operation has timed out.");
                }
            }
        }
    }
}
