/*
 * Subscription and download flows through the AppTest helpers. Each test builds feeds on the test
 * server, seeds or subscribes, drives pages with text commands and checks the stored
 * subscriptions, the cached feed, the downloaded files and the questions the app asks. Routes that
 * block on a ManualResetEventSlim hold a download or fetch in flight so pending states can be
 * seen, and Set lets them finish. Answers queued before an action reply to the app's confirmations
 * and prompts in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Selrolia.WindowsPhone;
using Selrolia.WindowsPhone.Model;
using Xunit;

namespace Selrolia.Tests
{
    public class SubscriptionTests : AppTest
    {
        /// <summary>
        /// One-second wave served as every episode's media, which keeps downloads short.
        /// </summary>
        private readonly byte[] media = TestServer.Wave(1);

        [Fact]
        public void OpenAFeedByItsUrl()
        {
            Launch();
            var page = OpenFeed(Server.Feed("radio", 3, media), 3);

            Assert.Contains("== /Views/FeedDetails.xaml", page);
            Assert.Contains("[0] radio 3", page);
            Assert.Contains("IsSubscribed: False", page);

            // An HTML page in place of a feed makes the app ask a question with the load error.
            Server.Content("page.html", "<html><body>Not a feed</body></html>", "text/html");
            Do("back");
            Do("tap SearchCommand " + Server.Uri("page.html"));
            Eventually(() => Questions.Count == 1);
            Assert.Contains("There was a problem loading this feed", Questions[0]);
        }

        [Fact]
        public void SubscribeKeepsTheNewestEpisodesDownloaded()
        {
            Launch();
            OpenFeed(Server.Feed("radio", 3, media), 3);

            Do("tap SeriesSettingsCommand");
            Shows("StoreFeed: radio");
            // A count of 2 out of 3 episodes caches and downloads only radio 3 and radio 2.
            Do("set EpisodeDownloadCount 2");
            Do("tap SaveSubscriptionCommand");
            Shows("IsSubscribed: True");
            Eventually(() => DownloadedFiles.Length == 2);

            var subscription = Stored.Single();
            Assert.Equal(2, subscription.SynchronizedEpisodeCount);
            Assert.Equal(new[] { "radio 3", "radio 2" }, CachedFeed(subscription).Episodes.Select(e => e.Title));
            Eventually(() => CachedFeed(subscription).Episodes.All(e => e.DownloadStatus == DownloadStatus.Downloaded));
            Do("back");
            Do("back");
            Shows("== /Views/SubscriptionList.xaml");
            // Two backs lead from details to the list, where the new subscription appears under
            // audio.
            Shows("AudioSubscriptions: 1 item(s)\n    [0] radio");
        }
    
        [Fact]
        public void FeedDetailsSynchronizeDownloadAndMarkEpisodes()
        {
            var subscription = Seed(Server.Feed("radio", 3, media), 1);
            Launch();
            Eventually(() => DownloadedFiles.Length == 1);
            Do("tap FeedDetailsCommand AudioSubscriptions/0");
            Shows("CachedEpisodes: 1 item(s)\n    [0] radio 3");
            // Fetches of the "radio" feed are counted from the server log, so synchronizing can be
            // shown to add exactly one.
            var fetches = Server.Log.Count(entry => entry.Key == "radio");

            Do("tap SynchronizeFeedCommand");
            Eventually(() => Server.Log.Count(entry => entry.Key == "radio") == fetches + 1);
            Do("tap ExpandRemoteEpisodesCommand");
            Shows("RemoteEpisodes: 3 item(s)");
            // RemoteEpisodes/2 is radio 1, the oldest; a download started this way records
            // DownloadReason.User.
            Do("tap Download RemoteEpisodes/2");
            Shows("CachedEpisodes: 2 item(s)");
            Eventually(() => DownloadedFiles.Length == 2);
            Assert.Equal(DownloadReason.User, CachedFeed(subscription).Episodes.Single(e => e.Title == "radio 1").DownloadReason);

            // Marking played switches the episode's commands to Mark as Unplayed and delete, and
            // unmarking clears Played again.
            Do("tap Mark as Played CachedEpisodes/0");
            Eventually(() => CachedFeed(subscription).Episodes.Single(e => e.Title == "radio 3").Played);
            Shows("[0] radio 3 | Status: 12/4/2026 | commands: Mark as Unplayed, delete");
            Do("tap Mark as Unplayed CachedEpisodes/0");
            Eventually(() => !CachedFeed(subscription).Episodes.Single(e => e.Title == "radio 3").Played);

            Do("tap EpisodeDetailsCommand CachedEpisodes/0");
            Assert.Contains("== /Views/EpisodeDetails.xaml", Shows("Episode: radio 3"));
        }

        [Fact]
        public void DeleteAnEpisodeAfterConfirmation()
        {
            Seed(Server.Feed("radio", 3, media), 2);
            Launch();
            Eventually(() => DownloadedFiles.Length == 2);
            Do("tap FeedDetailsCommand AudioSubscriptions/0");
            Shows("CachedEpisodes: 2 item(s)");

            // The queued cancel answers the confirmation, so the episode and its file stay.
            Answers.Enqueue("cancel");
            Do("tap delete CachedEpisodes/1");
            Assert.Contains("Are you sure", Questions.Single());
            Assert.Contains("CachedEpisodes: 2 item(s)", Page);
            Assert.Equal(2, DownloadedFiles.Length);

            Answers.Enqueue("ok");
            Do("tap delete CachedEpisodes/1");
            Shows("CachedEpisodes: 1 item(s)\n    [0] radio 3");
            Eventually(() => DownloadedFiles.Length == 1);

            Answers.Enqueue("ok");
            // Deleting the last cached episode leaves the subscription with a cache summary of
            // zero episodes.
            Do("tap delete CachedEpisodes/0");
            Shows("CachedEpisodes: 0 item(s)");
            Eventually(() => Stored.Single().CacheSummary.EpisodeCount == 0);
        }

        [Fact]
        public void CancelAPendingDownload()
        {
            var release = new System.Threading.ManualResetEventSlim();
            Server.Feed("radio", 2, media);
            // radio1.wav is served by a handler that waits up to 10 seconds for release, so its
            // download stays pending.
            Server.Route("radio1.wav", context =>
            {
                release.Wait(TimeSpan.FromSeconds(10));
                context.Response.OutputStream.Write(media, 0, media.Length);
            });
            // Seeding with 1 downloads only radio 2; radio 1 is started by hand below.
            var subscription = Seed(Server.Uri("radio"), 1);
            Launch();
            Eventually(() => DownloadedFiles.Length == 1);
            Do("tap FeedDetailsCommand AudioSubscriptions/0");
            Do("tap ExpandRemoteEpisodesCommand");
            Shows("RemoteEpisodes: 2 item(s)");
            Do("tap Download RemoteEpisodes/1");
            Shows("[1] radio 1 | Status: PENDING | commands: cancel");

            Do("tap EpisodeDetailsCommand CachedEpisodes/1");
            Shows("== /Views/Downloads.xaml");
            Do("back");
            // Cancelling while the response is held, then releasing it, checks that the late
            // response neither brings the episode back nor leaves a second file.
            Do("tap cancel CachedEpisodes/1");
            Shows("CachedEpisodes: 1 item(s)");
            release.Set();
            Assert.DoesNotContain(CachedFeed(subscription).Episodes, e => e.Title == "radio 1");
            Assert.Single(DownloadedFiles);
        }
    
        [Fact]
        public void EditTheEpisodeCountOfASubscription()
        {
            var subscription = Seed(Server.Feed("radio", 3, media), 1);
            Launch();
            Do("tap FeedDetailsCommand AudioSubscriptions/0");
            Shows("CachedEpisodes: 1 item(s)");
            Do("tap SeriesSettingsCommand");
            Shows("EpisodeDownloadCount: 1");

            // Raising the count from 1 to 2 downloads radio 2 as well and stores the new count.
            Do("set EpisodeDownloadCount 2");
            Do("tap SaveSubscriptionCommand");

            Shows("== /Views/FeedDetails.xaml");
            Eventually(() => DownloadedFiles.Length == 2);
            Assert.Equal(2, Stored.Single().SynchronizedEpisodeCount);
            Assert.Equal(new[] { "radio 3", "radio 2" }, CachedFeed(subscription).Episodes.Select(e => e.Title));
        }

        [Fact]
        public void UnsubscribeFromTheListAndFromFeedDetails()
        {
            var radio = Seed(Server.Feed("radio", 1, media), 1);
            var news = Seed(Server.Feed("news", 1, media), 1);
            Launch();
            Eventually(() => DownloadedFiles.Length == 2);
            Shows("AudioSubscriptions: 2 item(s)");

            Answers.Enqueue("cancel");
            // Index 0 is news, since radio is what remains after unsubscribing it; answering
            // cancel keeps both.
            Do("tap UnsubscribeCommand AudioSubscriptions/0");
            Assert.Equal(2, Stored.Length);

            Answers.Enqueue("ok");
            Do("tap UnsubscribeCommand AudioSubscriptions/0");
            Shows("AudioSubscriptions: 1 item(s)\n    [0] radio");
            Assert.Equal(new[] { radio.Guid }, Stored.Select(s => s.Guid));
            // Unsubscribing removes the feed from the cache along with its downloaded file.
            Eventually(() => CachedFeed(news) == null && DownloadedFiles.Length == 1);

            Do("tap FeedDetailsCommand AudioSubscriptions/0");
            Answers.Enqueue("ok");
            Do("tap UnsubscribeCommand");
            Shows("AudioSubscriptions: 0 item(s)");
            Assert.Empty(Stored);
            Eventually(() => CachedFeed(radio) == null && DownloadedFiles.Length == 0);
        }

        [Fact]
        public void SynchronizeAllShowsTheFeedBeingSynchronized()
        {
            var release = new System.Threading.ManualResetEventSlim();
            var feed = Encoding.UTF8.GetBytes(TestServer.Rss("Slow feed"));
            // The slow feed is held until release, so synchronizing stays visibly in progress.
            Server.Route("slow", context =>
            {
                release.Wait(TimeSpan.FromSeconds(10));
                context.Response.OutputStream.Write(feed, 0, feed.Length);
            });
            var container = CommonComposition.Create();
            container.Resolve<ISubscriptionService>().CreateSubscription(new Subscription(Server.Uri("slow")) { Title = "Slow feed" }).Wait();
            container.Resolve<ISubscriptionService>().CreateSubscription(new Subscription(Server.Feed("radio", 2, media)) { Title = "radio", SynchronizedEpisodeCount = 2, NewestFirst = true }).Wait();
            Launch();

            Do("tap SynchronizeAllCommand");
            Shows("ProgressIndicator: Synchronizing Feed...");
            // While synchronizing, the command is disabled and the progress indicator is showing.
            Assert.Contains("SynchronizeAllCommand (off)", Page);
            release.Set();

            Eventually(() => DownloadedFiles.Length == 2);
            Shows("ProgressIndicator: (hidden)");
            // Without "(off)" after it, the command is enabled again.
            Shows("SynchronizeAllCommand,");
        }

        [Fact]
        public void DownloadsPageRetriesAFailedDownloadAndCancelsAPendingOne()
        {
            var failing = true;
            var release = new System.Threading.ManualResetEventSlim();
            Server.Feed("radio", 2, media);
            // radio2.wav fails with status 500 until failing is cleared; the lambda reads the
            // captured local on each request.
            Server.Route("radio2.wav", context =>
            {
                if (failing)
                    context.Response.StatusCode = 500;
                else
                    context.Response.OutputStream.Write(media, 0, media.Length);
            });
            // This handler writes nothing and only waits, keeping the radio 1 download pending
            // until release.
            Server.Route("radio1.wav", context => release.Wait(TimeSpan.FromSeconds(10)));
            Seed(Server.Uri("radio"), 2);
            Launch();
            Do("go /Views/Downloads.xaml");
            Shows("[1] radio 1 | Status: PENDING");
            Shows("[0] radio 2 | Status: FAILED | commands: Retry Download");

            Do("tap cancel DownloadQueue/1");
            Shows("DownloadQueue: 1 item(s)");
            release.Set();

            // Cleared before the retry so the second request succeeds; the queued ok answers the
            // failure question, after which the file downloads.
            failing = false;
            Answers.Enqueue("ok");
            Do("tap EpisodeDetailsCommand DownloadQueue/0");
            Assert.Contains("This episode failed to download.", Questions.Single());
            Eventually(() => DownloadedFiles.Length == 1);
            Shows("DownloadQueue: 0 item(s)");
        }

        [Fact]
        public void APasswordProtectedFeedAsksForCredentialsAndKeepsThem()
        {
            Server.Feed("radio", 3, media);
            var feed = Encoding.UTF8.GetBytes(TestServer.Rss("Members only", ("radio 1", new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero), Server.Uri("radio1.wav"), "audio/wav")));
            Server.Route("private", context =>
            {
                // Requests without Basic credentials for member and the expected password get 401.
                if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("member:secret")))
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                context.Response.OutputStream.Write(feed, 0, feed.Length);
            });
            // User name, password and OK twice over, enough for the credential prompt to be
            // answered twice.
            foreach (var answer in new[] { "member", "secret", "OK", "member", "secret", "OK" })
                Answers.Enqueue(answer);
            Launch();
            Do("go /Views/StoreSearch.xaml?mode=Feed");
            Do("tap SearchCommand " + Server.Uri("private"));
            Shows("Audio: Members only");
            Do("tap SelectCommand Audio.Items/0");
            Shows("RemoteEpisodes: 1 item(s)");
            Assert.Contains("UserName?", Questions[0]);

            Do("tap SeriesSettingsCommand");
            Shows("StoreFeed: Members only");
            Do("tap SaveSubscriptionCommand");
            Shows("CachedEpisodes: 1 item(s)");
            Eventually(() => DownloadedFiles.Length == 1);

            var stored = Stored.Single();
            Assert.Equal("member", stored.Credential.UserName);
            Assert.Equal("secret", stored.Credential.Password);
            // The credentials are stored with the subscription, yet the subscriptions file does
            // not contain the password as plain text.
            using (var reader = new StreamReader(store.OpenFile("subscriptions", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.DoesNotContain("secret", reader.ReadToEnd());
        }

        [Fact]
        public void FeedErrorsAreReported()
        {
            Server.Content("page.html", "<html><body>Not a feed</body></html>", "text/html");
            Server.Route("broken", context => context.Response.StatusCode = 500);
            Launch();
            Do("go /Views/StoreSearch.xaml?mode=Feed");

            Do("tap SearchCommand " + Server.Uri("page.html"));
            Eventually(() => Questions.Count == 1);
            Assert.Contains("There was a problem loading this feed", Questions[0]);
            // A feed that fails to load also opens an email compose task whose body names the URL.
            Eventually(() => Microsoft.Phone.Tasks.ShownTasks.All.OfType<Microsoft.Phone.Tasks.EmailComposeTask>().Any(t => t.Body.Contains("page.html")));

            Do("tap SearchCommand " + Server.Uri("broken"));
            Eventually(() => Questions.Count == 2);
            Assert.Contains("There was a problem loading this URL as a feed", Questions[1]);

            // An unreachable address gives a third message, distinct from the HTML and status 500
            // cases.
            Do("tap SearchCommand http://127.0.0.1:1/nothing");
            Eventually(() => Questions.Count == 3);
            Assert.Contains("This feed is not currently available", Questions[2]);
        }
    }
}
