// Stand-in for the phone's background transfer service: each request really
// downloads its RequestUri into isolated storage at its DownloadLocation, reporting
// progress and status through the request's events.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus
    {
        None,
        Transferring,
        Waiting,
        WaitingForWiFi,
        WaitingForExternalPower,
        WaitingForExternalPowerDueToBatterySaverMode,
        WaitingForNonVoiceBlockingNetwork,
        Paused,
        Completed,
        Unknown
    }

    [Flags]
    public enum TransferPreferences
    {
        None = 0,
        AllowCellular = 1,
        AllowBattery = 2,
        AllowCellularAndBattery = 3
    }

    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request)
        {
            Request = request;
        }

        public BackgroundTransferRequest Request { get; private set; }
    }

    public sealed class BackgroundTransferRequest : IDisposable
    {
        internal CancellationTokenSource Cancellation;

        public BackgroundTransferRequest(Uri requestUri, Uri downloadLocation)
        {
            RequestUri = requestUri;
            DownloadLocation = downloadLocation;
        }

        public Uri RequestUri { get; private set; }
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public Exception TransferError { get; internal set; }
        public long StatusCode { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long TotalBytesToReceive { get; internal set; }

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

        internal void SetStatus(TransferStatus status)
        {
            TransferStatus = status;
            var handler = TransferStatusChanged;
            if (handler != null)
                handler(this, new BackgroundTransferEventArgs(this));
        }

        internal void ReportProgress()
        {
            var handler = TransferProgressChanged;
            if (handler != null)
                handler(this, new BackgroundTransferEventArgs(this));
        }

        public void Dispose()
        {
        }
    }

    public static class BackgroundTransferService
    {
        private static readonly List<BackgroundTransferRequest> requests = new List<BackgroundTransferRequest>();
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Each call here gives the same request objects that were added. The phone's service gives
        /// new request instances on every call.
        /// </summary>
        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { lock (requests) return requests.ToList(); }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                if (requests.Contains(request))
                    throw new InvalidOperationException("The request has already been submitted.");
                requests.Add(request);
            }
            request.Cancellation = new CancellationTokenSource();
            request.TransferStatus = TransferStatus.Waiting;
            // The download starts at once, whatever TransferPreferences says. On the phone, a
            // request left at None waits for Wi-Fi and external power.
            Task.Run(() => Transfer(request, request.Cancellation.Token));
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                if (!requests.Remove(request))
                    throw new InvalidOperationException("The request is not in the queue.");
            }
            if (request.Cancellation != null)
                request.Cancellation.Cancel();
        }

        private static async Task Transfer(BackgroundTransferRequest request, CancellationToken cancellationToken)
        {
            try
            {
                request.SetStatus(TransferStatus.Transferring);
                using (var response = await client.GetAsync(request.RequestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    request.StatusCode = (long)response.StatusCode;
                    response.EnsureSuccessStatusCode();
                    request.TotalBytesToReceive = response.Content.Headers.ContentLength ?? -1;
                    // Any path in isolated storage is accepted here. The phone requires a download
                    // location under /shared/transfers.
                    var path = request.DownloadLocation.OriginalString.Replace('\\', '/').TrimStart('/');
                    using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (var output = store.OpenFile(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
                    {
                        var buffer = new byte[65536];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancellationToken);
                            request.BytesReceived += read;
                            request.ReportProgress();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                request.TransferError = ex;
            }
            if (!cancellationToken.IsCancellationRequested)
                request.SetStatus(TransferStatus.Completed);
        }
    }
}
