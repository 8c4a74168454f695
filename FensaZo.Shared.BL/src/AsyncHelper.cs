using System;
using System.Threading;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Async Helper class to run async methods synchronously on the default task scheduler
    /// To be used only if necessary since "async" works better if calls are "awaited" or 
    /// on a non-UI thread
    /// https://social.msdn.microsoft.com/Forums/vstudio/en-US/bba2a603-c14d-46c3-8b08-51aac3fe1a39/xamarin-portable-run-synchronous-task?forum=xamarinforms
    /// </summary>
    public static class AsyncHelper
    {
        /// <summary>
        /// Work is started on the thread-pool scheduler, so the async method does not resume on the
        /// caller's synchronization context, which would deadlock a UI thread blocked in GetResult.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new
            TaskFactory(CancellationToken.None,
                TaskCreationOptions.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

        /// <summary>
        /// Blocks the caller until the task completes; GetResult rethrows the original exception
        /// rather than an AggregateException.
        /// </summary>
        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
            => _taskFactory
                .StartNew<Task<TResult>>(func)
                .Unwrap<TResult>()
                .GetAwaiter()
                .GetResult();

        /// <summary>
        /// Same as the generic overload, for tasks without a result.
        /// </summary>
        public static void RunSync(Func<Task> func)
            => _taskFactory
                .StartNew<Task>(func)
                .Unwrap()
                .GetAwaiter()
                .GetResult();
    }
}
