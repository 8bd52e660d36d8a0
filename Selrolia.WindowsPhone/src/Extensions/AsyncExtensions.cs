/*
 * Task-returning helpers: one copies a sequence to a list on a background task, the other turns a
 * CustomMessageBox's Dismissed event into a task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Extensions
{
    public static class AsyncExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IEnumerable<T> source)
        {
            // TaskEx.Run enumerates the source on a thread-pool thread, so the source must allow
            // reads off the UI thread.
            return TaskEx.Run(() => source.ToList());
        }

        public static Task<CustomMessageBoxResult> ShowAsync(this CustomMessageBox source)
        {
            var taskSource = new TaskCompletionSource<CustomMessageBoxResult>();
            
            // The handler is declared before it is assigned so the lambda can unsubscribe itself
            // after the first dismissal.
            EventHandler<DismissedEventArgs> handler = null;
            handler = (s, e) =>
            {
                source.Dismissed -= handler;
                taskSource.TrySetResult(e.Result);
            };

            source.Dismissed += handler;
            source.Show();

            return taskSource.Task;
        }
    }
}
