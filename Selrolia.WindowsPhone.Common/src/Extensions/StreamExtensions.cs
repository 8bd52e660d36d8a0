using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Extensions
{
	public static class StreamExtensions
	{
		private const int HalfNetworkStackBufferSize = 32768;
		private const int NetworkStackMessageInterval = 20;
        private const int SleepInterval = 40; 

		/// <summary>
		/// Copies Async to a file if the network stack is going to terminate
		/// against you in the Windows Phone, this blocks the network I/O completion
		/// from using its default thread, and throttles the network stack to the point
		/// where the terminator doesn't kill it.
		/// You cannot use a default, and must provide an explicit token
		/// before using this, or else tasks won't continue correctly
		/// </summary>
        public static Task CopyToAsyncWithBackgroundTaskWorkaround(this Stream source, Stream destination, CancellationToken cancellationToken)
        {
			return TaskEx.Run(() => {
				// Blocking copy on a worker thread in 32768-byte chunks.
				var buffer = new byte[HalfNetworkStackBufferSize];
				int len = source.Read(buffer, 0, buffer.Length);
				while (len > 0)
				{
					// Checked after each read, so only whole chunks reach the destination before
					// cancellation.
					cancellationToken.ThrowIfCancellationRequested();
					destination.Write(buffer, 0, len);
					// Sleeping 20 ms per chunk caps throughput near 32768 × 50 = 1,638,400 bytes
					// per second, before I/O time.
					Thread.Sleep(NetworkStackMessageInterval); // grants 15 seconds of run time in the background
					// 16 seconds of background task termination period.
					// 20 seems to give it better performance.
					len = source.Read(buffer, 0, buffer.Length);
				}				 
			});
		}

	}
}
