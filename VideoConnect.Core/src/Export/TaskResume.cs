/*
 * Wraps a task in a new one that ends with the same outcome, but with its continuations forced to
 * run asynchronously. Code awaiting it therefore never resumes inline on the thread that completed
 * the original task. A fault passes on all inner exceptions. A cancellation becomes a plain cancel
 * without the original token. The continuation is registered with CancellationToken.None and the
 * default scheduler, so it always runs and ignores any ambient scheduler.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VideoConnect.Core.Export
{
    internal static class TaskResume
    {
        public static Task Resume(Task task)
        {
            TaskCompletionSource<bool> resumed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    resumed.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    resumed.TrySetCanceled();
                }
                else
                {
                    resumed.TrySetResult(true);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return resumed.Task;
        }

        /// <summary>
        /// Same as the non-generic form, but a successful task's result is copied onto the new
        /// task.
        /// </summary>
        public static Task<T> Resume<T>(Task<T> task)
        {
            TaskCompletionSource<T> resumed = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    resumed.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    resumed.TrySetCanceled();
                }
                else
                {
                    resumed.TrySetResult(t.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return resumed.Task;
        }
    }
}
