using System.Threading.Tasks;
using System.Windows.Threading;

namespace System.Windows
{
	public static class DispatcherExtensions
	{
		/// <summary>
		/// Runs the function on the dispatcher's thread and completes with its result.
		/// </summary>
		public static Task<T> InvokeAsync<T>(this Dispatcher dispatcher, Func<T> function)
		{
			var completionSource = new TaskCompletionSource<T>();
			dispatcher.BeginInvoke(() =>
			{
				try
				{
					completionSource.SetResult(function());
				}
				catch (Exception ex)
				{
					completionSource.SetException(ex);
				}
			});
			return completionSource.Task;
		}
	}
}
