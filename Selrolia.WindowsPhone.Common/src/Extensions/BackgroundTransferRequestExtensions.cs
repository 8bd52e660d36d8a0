/*
 * Turns a BackgroundTransferRequest into a Task. The Task completes when the transfer status
 * reaches Completed and faults with the request's TransferError. It is canceled when the token
 * fires. Either ending unsubscribes the handler and removes the request from the service.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Phone.BackgroundTransfer;

namespace Selrolia.WindowsPhone.Extensions
{
	public static class BackgroundTransferRequestExtensions
	{
		public static Task AsTask(this BackgroundTransferRequest request)
		{
			return AsTask(request, CancellationToken.None);
		}

		public static Task AsTask(this BackgroundTransferRequest request, CancellationToken cancellationToken)
		{
			var completionSource = new TaskCompletionSource<BackgroundTransferRequest>();

			// Declared null first so the handler lambda can capture it before the check lambda is
			// assigned.
			System.Func<bool> checkStatus = null;
			var handler = new System.EventHandler<BackgroundTransferEventArgs>((s, e) => {
				checkStatus();
			});
			// A default registration lets Dispose run harmlessly when the transfer is already
			// complete before any token registration exists.
			var cancellationRegistration = new CancellationTokenRegistration();

			checkStatus = () => {
				if (request.TransferStatus == TransferStatus.Completed) {
					cancellationRegistration.Dispose();
					request.TransferStatusChanged -= handler;
					try { BackgroundTransferService.Remove(request); }
					catch (System.InvalidOperationException) { } // ignore errors
					try {
						if (request.TransferError == null) {
							completionSource.SetResult(request);
						}
						else {
							completionSource.SetException(request.TransferError);
						}
					}
					catch (System.InvalidOperationException) { } // we aren't tracking this request (of Remove succeeds) anymore.
					return true;
				}
				return false;
			};

			// Checking first completes an already finished request without subscribing; the
			// captured registration is reassigned below so the later Dispose sees it.
			if (!checkStatus()) {
				request.TransferStatusChanged += handler;

				cancellationRegistration = cancellationToken.Register(() => {
					request.TransferStatusChanged -= handler;
					try { BackgroundTransferService.Remove(request); }
					catch (System.InvalidOperationException) { } // ignore errors
					// TrySetCanceled avoids an exception if completion won the race.
					completionSource.TrySetCanceled();
				});
			}

			return completionSource.Task;
		}
	}
}
