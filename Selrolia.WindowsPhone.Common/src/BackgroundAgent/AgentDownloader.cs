/*
 * Downloads episodes inside the background agent with a direct HTTP request and appends the
 * response to a local file, resuming from the bytes already on disk. Active-download queries go to
 * the wrapped background downloader. Download only builds an AgentEpisodeDownload, and the
 * transfer starts when its AsTask runs. The shared downloadInProgress flag is raised by Download
 * and lowered when AsTask's work ends, and CanDownload checks it together with the wrapped
 * downloader's active list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Diagnostics;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Model;
using Microsoft.Runtime.CompilerServices;
using Microsoft.Threading.Tasks.Extensions;

namespace Selrolia.WindowsPhone.BackgroundAgent
{
    public class AgentDownloader : IDownloader
    {
        private readonly IDownloader backgroundDownloader;
        private readonly IFileSystem fileSystem;
        private readonly IWebRequestCreate webRequestCreate;
        private readonly ILog log;

        public AgentDownloader(
            IDownloader backgroundDownloader,
            IFileSystem fileSystem,
            IWebRequestCreate webRequestCreate,
            ILog log)
        {
            this.backgroundDownloader = backgroundDownloader;
            this.fileSystem = fileSystem;
            this.webRequestCreate = webRequestCreate;
            this.log = log;
        }

        public IEnumerable<EpisodeDownload> GetActiveDownloads()
        {
            return backgroundDownloader.GetActiveDownloads();
        }

        public EpisodeDownload Download(
            Guid feedId,
            Guid episodeId,
            Uri remoteUri,
            string localPath,
            TransferPreferences transferPreferences)
        {
            // Marks the agent busy as soon as a download is handed out, before AsTask runs, so
            // CanDownload turns false at once.
            downloadInProgress = true;
            return new AgentEpisodeDownload(this, feedId, episodeId, remoteUri, localPath);
        }

        private bool downloadInProgress;

        public bool CanDownload()
        {
            // True only when the wrapped downloader reports no active transfers and no agent
            // download is flagged; either one alone blocks a new download.
            return !backgroundDownloader.GetActiveDownloads().Any() && !downloadInProgress;
        }

        private class AgentEpisodeDownload : EpisodeDownload
        {
            private AgentDownloader agentDownloader;
            private Uri remoteUri;
            private string localPath;

            public AgentEpisodeDownload(
                AgentDownloader agentDownloader, 
                Guid? feedId,
                Guid episodeId,
                Uri remoteUri,
                string localPath)
                : base(feedId, episodeId)
            {
                this.agentDownloader = agentDownloader;
                this.remoteUri = remoteUri;
                this.localPath = localPath;
            }

            public override Task AsTask(CancellationToken cancellationToken, IProgress<DownloadProgress> progress)
            {
                // The async lambda overload returns a task that completes when the awaited
                // download finishes, not when the lambda first yields.
                return TaskEx.Run(async () =>
                {
                    try
                    {
                        // The opened stream's Position is taken as the number of bytes already
                        // saved, and Download uses it as the resume offset.
                        using (var output = agentDownloader.fileSystem.OpenAppend(localPath))
                        {
                            var request = 
                                (HttpWebRequest) 
                                agentDownloader.webRequestCreate.Create(
                                    remoteUri);
                            await Download(
                                request,
                                output, 
                                cancellationToken, 
                                progress);
                        }
                    }
                    finally
                    {
                        // Cleared in finally, so a failed, cancelled or 416-ended transfer still
                        // lets CanDownload return true again.
                        agentDownloader.downloadInProgress = false;
                    }
                });
            }

            private async Task Download(
                HttpWebRequest request,
                Stream output,
                CancellationToken cancellationToken,
                IProgress<DownloadProgress> progress)
            {
                // Turns off buffering of the whole body before the response is returned, so the
                // content is streamed into the file.
                request.AllowReadStreamBuffering = false;

                // Cancellation aborts the request, which makes the pending response or read fail;
                // disposing the registration detaches it once the download is over.
                using (cancellationToken.Register(
                    () => request.Abort()))
                {
                    // Example: 1000 bytes already on disk sends Range: bytes=1000-, while an empty
                    // file sends no Range header and asks for the whole body.
                    if (output.Position > 0)
                    {
                        request.Headers[HttpRequestHeader.Range] =
                            string.Format("bytes={0}-", output.Position);
                    }

                    HttpWebResponse response = null;
                    var bytesWritten = output.Position;
                    try
                    {
                        response = (HttpWebResponse)await request.GetResponseAsync();
                    }
                    catch (WebException ex)
                    {
                        // A 416 reply means the requested start is at or past the end of the
                        // resource, so the method returns without error and leaves the file as it
                        // is; any other failure is rethrown.
                        response = ex.Response as HttpWebResponse;
                        if (response != null && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            return;
                        throw;
                    }

                    using (response)
                    {
                        // Only a 206 reply that carries Content-Range counts as a resume; any
                        // other reply is treated as the full body starting at byte 0.
                        bool hasContentRange = response.StatusCode == HttpStatusCode.PartialContent
                                               && response.Headers["Content-Range"] != null;
                        long totalBytes = response.ContentLength;
                        if (hasContentRange)
                        {
                            var contentRange = HttpContentRange.Parse(response.Headers["Content-Range"]);
                            if (contentRange.IsRangeSpecified)
                            {
                                bytesWritten = contentRange.RangeStart;
                            }
                            else
                            {
                                bytesWritten = 0;
                            }
                            
                            if (contentRange.IsLengthSpecified)
                            {
                                totalBytes = contentRange.InstanceLength;
                            }
                        }
                        else
                        {
                            bytesWritten = 0;
                        }

                        // Example: with 1000 bytes on disk, a 200 reply gives bytesWritten 0, so
                        // the file is cut to empty and rewritten; a 206 with bytes 1000-4999/5000
                        // keeps the 1000 bytes and appends.
                        if (bytesWritten < output.Position)
                        {
                            output.Position = bytesWritten;
                            output.SetLength(bytesWritten);
                        }

                        using (var input = response.GetResponseStream())
                        {
                            await input.CopyToAsyncWithBackgroundTaskWorkaround(
                                output,
                                cancellationToken);
                        }
                    }
                }
            }
        }
    }
}
