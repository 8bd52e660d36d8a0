// Stand-in for Microsoft.Bcl.Async, which brought async/await to Windows Phone 7.x:
// TaskEx hands on to the Task methods that .NET has had since.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task Run(Action action)
        {
            return Task.Run(action);
        }

        public static Task Run(Func<Task> function)
        {
            return Task.Run(function);
        }

        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }

        public static Task<TResult> Run<TResult>(Func<Task<TResult>> function)
        {
            return Task.Run(function);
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
