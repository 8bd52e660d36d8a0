// Stand-in for Microsoft.Bcl.Async, which brought async/await to Windows Phone 7.x:
// TaskEx hands on to the Task methods that .NET has had since, and keeps count of the
// work that Run has going, so that the stand-in phone can wait for the app to settle.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("PhoneHost")]

namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        private static int running;
        private static long lastFinished;

        /// <summary>Stand-in phone: whether work started by Run is going, or finished less than the period ago.</summary>
        internal static bool IsBusy(TimeSpan period)
        {
            return Volatile.Read(ref running) > 0 || DateTime.UtcNow.Ticks - Interlocked.Read(ref lastFinished) < period.Ticks;
        }

        private static T Counted<T>(T task) where T : Task
        {
            Interlocked.Increment(ref running);
            // Counting is this stub's own addition; the package's TaskEx.Run only starts the work.
            // The count falls when the returned task ends, whether it completes, faults or is
            // cancelled.
            task.ContinueWith(_ =>
            {
                Interlocked.Exchange(ref lastFinished, DateTime.UtcNow.Ticks);
                Interlocked.Decrement(ref running);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        public static Task Run(Action action)
        {
            return Counted(Task.Run(action));
        }

        public static Task Run(Func<Task> function)
        {
            return Counted(Task.Run(function));
        }

        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Counted(Task.Run(function));
        }

        public static Task<TResult> Run<TResult>(Func<Task<TResult>> function)
        {
            return Counted(Task.Run(function));
        }


        public static Task Delay(int millisecondsDelay)
        {
            return Task.Delay(millisecondsDelay);
        }

        public static Task WhenAll(IEnumerable<Task> tasks)
        {
            return Task.WhenAll(tasks);
        }

        public static Task WhenAll(params Task[] tasks)
        {
            return Task.WhenAll(tasks);
        }

        public static Task<TResult[]> WhenAll<TResult>(IEnumerable<Task<TResult>> tasks)
        {
            return Task.WhenAll(tasks);
        }

        public static Task<Task> WhenAny(IEnumerable<Task> tasks)
        {
            return Task.WhenAny(tasks);
        }

        public static Task<TResult> FromResult<TResult>(TResult result)
        {
            return Task.FromResult(result);
        }
    }
}

// The package's own namespaces, which the project's files import.
namespace Microsoft.Runtime.CompilerServices
{
    public static class AsyncMethodNamespace { }
}

namespace Microsoft.Threading.Tasks
{
    public static class TaskNamespace { }
}

namespace Microsoft.Threading.Tasks.Extensions
{
    public static class TaskExtensionsNamespace { }
}
