/*
 * Runs the phone's scheduled background work, building a fresh service container for each agent
 * instance. When invoked, a resource-intensive task synchronizes every subscribed feed, while any
 * other task only refreshes live tiles. Synchronization runs on the UI dispatcher: it syncs feeds
 * one by one, updates tiles, queues pending downloads, then updates tiles again. Success and
 * cancellation end in NotifyComplete, and any other failure is logged and ends in Abort.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Selrolia.WindowsPhone.Diagnostics;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Model.Tiles;
using Funq;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Scheduler;

namespace Selrolia.WindowsPhone.BackgroundAgent
{
    public class ScheduledAgent : ScheduledTaskAgent
    {
        /// <summary>
        /// Static, so the dispatcher hookup below runs once per process even when several agents
        /// are constructed; volatile keeps the flag visible across threads.
        /// </summary>
        private static volatile bool _classInitialized;

        private readonly CancellationTokenSource cancellationToken = new CancellationTokenSource();
        private IDownloader downloader;
        private ISubscriptionService subscriptionService;
        private IFeedCache feedCache;
        private FeedDownloadQueue feedDownloadQueue;
        private ILog log;
        private readonly LiveTileController liveTileController;

        private TaskScheduler applicationTaskScheduler;

        public ScheduledAgent()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;

                // Subscribe to the managed exception handler
                Deployment.Current.Dispatcher.BeginInvoke(
                    delegate
                        {
                            // The handler belongs to the first instance, so unhandled exceptions
                            // are written through that instance's log.
                            Application.Current.UnhandledException += ScheduledAgent_UnhandledException;
                            applicationTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                        });
            }

            var container = AgentComposition.Create();
            var messenger = container.Resolve<IMessenger>();
            messenger.Suppress<EpisodeDownloaded>();
            messenger.Suppress<FeedSynchronized>();
            messenger.Suppress<FeedStateChanged>();

            subscriptionService = container.Resolve<ISubscriptionService>();
            feedDownloadQueue = container.Resolve<FeedDownloadQueue>();
            feedCache = container.Resolve<IFeedCache>();
            log = container.Resolve<ILog>();
            downloader = container.Resolve<IDownloader>();
            liveTileController = container.Resolve<LiveTileController>();
        }

        void ScheduledAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            log.Write("Agent unhandled exception - " + e.ExceptionObject);
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }

        /// <summary>
        /// As an async void override, its outcome reaches the scheduler only through NotifyComplete
        /// or Abort, so each path must call one of them.
        /// </summary>
        protected override async void OnInvoke(ScheduledTask scheduledTask)
        {
            log.Write("Agent started");
            MemoryDiagnostics.LogCurrentMemoryUsage(log);

            try
            {
                // Only a resource-intensive task gets the full sync; any other task just redraws
                // tiles from the stored subscriptions.
                if (scheduledTask is ResourceIntensiveTask)
                {
                    await SynchronizeFeeds(cancellationToken.Token);
                }
                else
                {
                    var subscriptions = await subscriptionService.GetSubscriptions();
                    liveTileController.UpdateLiveTiles(subscriptions);
                }

                log.Write("Agent finished");
                NotifyComplete();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as completion rather than failure.
                log.Write("Agent was canceled");
                NotifyComplete();
            }
            catch (Exception ex)
            {
                log.Write("Agent failed - " + ex);
                Abort();
            }
        }

        private async Task SynchronizeFeeds(CancellationToken cancellationToken)
        {
            // The outer await yields the inner task that the lambda starts on the dispatcher
            // thread; awaiting it below waits for the sync itself.
            var synchronization = await Deployment.Current.Dispatcher.InvokeAsync<Task>(async () =>
                {
                    MemoryDiagnostics.LogCurrentMemoryUsage(log);

                    var subscriptions = await subscriptionService.GetSubscriptions();
                    foreach (var subscription in subscriptions)
                    {
                        // A failing feed is logged and skipped, so the remaining subscriptions
                        // still synchronize.
                        try
                        {
                            await feedCache.Synchronize(subscription, SynchronizeOptions.None);
                        }
                        catch (Exception ex)
                        {
                            log.Write("Synchronization failed - " + ex.Message);
                        }

                        // Collecting after each feed keeps memory from building up across feeds,
                        // and the log then records usage per feed.
                        MemoryDiagnostics.ForceGC();
                        MemoryDiagnostics.LogCurrentMemoryUsage(log);
                    }

                    // Tiles are refreshed before downloads are queued, so they reflect the new
                    // feed data even if enqueueing fails or is cancelled.
                    liveTileController.UpdateLiveTiles(subscriptions);
                    MemoryDiagnostics.LogCurrentMemoryUsage(log);

                    var pendingDownloads = await feedCache.GetPendingDownloads(subscriptions);
                    // Only this step receives the cancellation token; the feed sync above runs to
                    // the end.
                    await feedDownloadQueue.Enqueue(pendingDownloads, cancellationToken);
                    
                    liveTileController.UpdateLiveTiles(subscriptions);
                });

            await synchronization;
        }
    }
}
