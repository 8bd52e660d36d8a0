/*
 * Launches the app over storage that was prepared through the app's own services, then checks the
 * start-up work the app does by itself. The subscription list page shows audio and video
 * subscriptions apart. The pending episode of the synchronized feed is downloaded in full. The
 * cache of a feed whose subscription was deleted is removed. Only the periodic background task is
 * scheduled.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Phone.Scheduler;
using Selrolia.WindowsPhone;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Persistance;
using Xunit;

namespace Selrolia.Tests
{
    public class AppTests : PhoneTest
    {
        private static readonly DateTimeOffset Today = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

        [Fact]
        public void StartShowsTheSubscriptionsCleansTheCacheAndResumesDownloads()
        {
            var media = TestServer.Wave(1);
            Server.Content("radio.wav", media, "audio/wav");
            Server.Content("radio", Encoding.UTF8.GetBytes(TestServer.Rss("Alpha Radio", ("Morning", Today, Server.Uri("radio.wav"), "audio/wav"))), "application/rss+xml");
            // A second feed, served so that its cache exists before its subscription is deleted;
            // this gives the start-up cleanup something to remove.
            Server.Content("gone", Encoding.UTF8.GetBytes(TestServer.Rss("Gone", ("Old", Today, Server.Uri("radio.wav"), "audio/wav"))), "application/rss+xml");
            var container = CommonComposition.Create();
            var subscriptions = container.Resolve<ISubscriptionService>();
            var feedCache = container.Resolve<IFeedCache>();
            var radio = new Subscription(Server.Uri("radio")) { SynchronizedEpisodeCount = 1, NewestFirst = true };
            var gone = new Subscription(Server.Uri("gone")) { SynchronizedEpisodeCount = 1, NewestFirst = true };
            OnUiThread(async () =>
            {
                await subscriptions.CreateSubscription(radio);
                await subscriptions.CreateSubscription(gone);
                // Given a title and the Video media type directly, since it is never synchronized;
                // it is the one item of the video list.
                await subscriptions.CreateSubscription(new Subscription(Server.Uri("vision")) { Title = "Beta Vision", MediaType = MediaType.Video });
                await feedCache.Synchronize(radio, SynchronizeOptions.None);
                await feedCache.Synchronize(gone, SynchronizeOptions.None);
                await container.Resolve<ISubscriptionRepository>().Delete(gone);
            });
            var settings = ApplicationSettings.Default;
            // With SyncOnly, the periodic task is expected to be registered and the
            // resource-intensive one not, as the last two assertions check.
            settings.BackgroundAgentMode = BackgroundAgentMode.SyncOnly;
            container.Resolve<IApplicationSettingsRepository>().Update(settings).Wait();
            // Backslashes become slashes so the path can be looked up in isolated storage; the
            // feed keeps one episode, so Single finds it.
            var episodePath = feedCache.GetEpisodeDownloadPath(feedCache.GetFeedDetails(radio.Guid).Result.Episodes.Single()).Replace('\\', '/');

            var phone = PhoneHost.Phone.Launch(typeof(Selrolia.WindowsPhone.App));

            Func<string> page = () => phone.Describe().Replace("\r", "");
            Eventually(() => page().Contains("AudioSubscriptions: 1 item(s)\n    [0] Alpha Radio"));
            Assert.Contains("== /Views/SubscriptionList.xaml", page());
            Assert.Contains("VideoSubscriptions: 1 item(s)\n    [0] Beta Vision\n", page());
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            // FileShare.ReadWrite lets the test open the file while the app may still be writing
            // it; the download counts as done only when the length equals the served media.
            Eventually(() => store.FileExists(episodePath) && store.OpenFile(episodePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite).Length == media.Length);
            Eventually(() => !store.FileExists("cache/flat/" + gone.Guid.ToString("N")));
            Assert.NotNull(ScheduledActionService.Find(BackgroundAgentController.PeriodicTaskName));
            Assert.Null(ScheduledActionService.Find(BackgroundAgentController.ResourceIntensiveTaskName));
        }
    }
}
