/*
 * Base classes for the tests. PhoneTest resets the shared phone state before each test and
 * supplies a local TestServer, helpers that run work on the UI thread, and a polling wait. AppTest
 * adds running the app itself. It answers the app's questions from a queue, reads stored
 * subscriptions and cached feeds through fresh containers, and drives pages with PhoneHost
 * commands. On dispose it quits the app and detaches the media players' handlers so that they do
 * not reach the next test.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using Selrolia.WindowsPhone;
using Selrolia.WindowsPhone.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selrolia.Tests
{
    /// <summary>Puts the stand-in phone in a fresh state before each test: empty storage, only the primary tile.</summary>
    public abstract class PhoneTest : IDisposable
    {
        /// <summary>
        /// Each test gets its own server, which Dispose shuts down.
        /// </summary>
        protected readonly TestServer Server = new TestServer();

        protected PhoneTest()
        {
            // Storage, tiles and scheduled actions are shared by all tests, which is why the
            // assembly turns off parallel test runs.
            Clear(IsolatedStorageFile.GetUserStoreForApplication(), "");
            // The primary tile is the one whose navigation URI is "/"; it is kept and its data
            // reset with Update(null), so Single must find exactly one tile.
            foreach (var tile in ShellTile.ActiveTiles.Where(t => t.NavigationUri.OriginalString != "/"))
                tile.Delete();
            ShellTile.ActiveTiles.Single().Update(null);
            foreach (var action in ScheduledActionService.GetActions<ScheduledAction>())
                ScheduledActionService.Remove(action.Name);
        }

        /// <summary>
        /// Deletes depth first: a directory's files, then each subdirectory's contents before the
        /// subdirectory itself, since isolated storage deletes only empty directories. The
        /// directory argument ends with a slash, or is empty for the root.
        /// </summary>
        private static void Clear(IsolatedStorageFile store, string directory)
        {
            foreach (var file in store.GetFileNames(directory + "*"))
                store.DeleteFile(directory + file);
            foreach (var child in store.GetDirectoryNames(directory + "*"))
            {
                Clear(store, directory + child + "/");
                store.DeleteDirectory(directory + child);
            }
        }

        /// <summary>Runs the work on the UI thread, as the app does, and waits for it.</summary>
        protected static T OnUiThread<T>(Func<Task<T>> work)
        {
            // InvokeAsync yields the task that the work returned; GetAwaiter().GetResult() waits
            // for it and rethrows its exception unwrapped, not as an AggregateException.
            return Deployment.Current.Dispatcher.InvokeAsync(work).Result.GetAwaiter().GetResult();
        }

        protected static void OnUiThread(Func<Task> work)
        {
            Deployment.Current.Dispatcher.InvokeAsync(work).Result.GetAwaiter().GetResult();
        }

        protected static void Eventually(Func<bool> condition)
        {
            // Polls every 20 ms for up to ten seconds; the condition is checked before the
            // deadline, so a condition that is already true never times out.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The condition was not met in time.");
                Thread.Sleep(20);
            }
        }

        public virtual void Dispose()
        {
            Server.Dispose();
        }
    }
}

namespace Selrolia.Tests
{
    /// <summary>Runs the app on the stand-in phone as PhoneHost does; the test answers the app's questions.</summary>
    public abstract class AppTest : PhoneTest
    {
        protected readonly System.Collections.Generic.Queue<string> Answers = new System.Collections.Generic.Queue<string>();
        protected readonly System.Collections.Generic.List<string> Questions = new System.Collections.Generic.List<string>();
        protected PhoneHost.Phone Phone;

        protected AppTest()
        {
            Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
            // The app may ask from another thread, so the queue and list are locked. Each question
            // is recorded. The answer is the next queued one, else the first choice, or null when
            // there are no choices.
            PhoneUser.Answer = (question, choices) =>
            {
                lock (Questions)
                {
                    Questions.Add(question);
                    return Answers.Count > 0 ? Answers.Dequeue() : choices.FirstOrDefault();
                }
            };
        }

        protected readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

        /// <summary>
        /// Read through a new container each time, so the result reflects storage rather than any
        /// in-memory state.
        /// </summary>
        protected Subscription[] Stored
        {
            get { return CommonComposition.Create().Resolve<ISubscriptionService>().GetSubscriptions().Result.ToArray(); }
        }

        protected Feed CachedFeed(Subscription subscription)
        {
            return CommonComposition.Create().Resolve<IFeedCache>().GetFeedDetails(subscription.Guid).Result;
        }

        /// <summary>
        /// The names of files one level inside each subfolder of shared/transfers; empty when that
        /// folder does not exist.
        /// </summary>
        protected string[] DownloadedFiles
        {
            get { return store.DirectoryExists("shared/transfers") ? store.GetDirectoryNames("shared/transfers/*").SelectMany(d => store.GetFileNames("shared/transfers/" + d + "/*")).ToArray() : new string[0]; }
        }

        /// <summary>A stored subscription, synchronized, before the app starts (which downloads its episodes).</summary>
        protected Subscription Seed(Uri feed, short episodeCount)
        {
            var container = CommonComposition.Create();
            var subscription = new Subscription(feed) { SynchronizedEpisodeCount = episodeCount, NewestFirst = true };
            OnUiThread(async () =>
            {
                await container.Resolve<ISubscriptionService>().CreateSubscription(subscription);
                await container.Resolve<IFeedCache>().Synchronize(subscription, SynchronizeOptions.None);
            });
            return subscription;
        }

        /// <summary>The app's process ends, and its handlers on the players with it; the phone's audio player stops.</summary>
        public override void Dispose()
        {
            // The test quits the app first, then closes the audio player. By reflection it clears
            // the audio player's PlayStateChanged field and the video player's playStateChanged
            // field, dropping handlers the app attached, so the next test starts without them.
            if (Phone != null && !Phone.IsClosed)
                Phone.Execute("quit");
            var audioPlayer = Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance;
            audioPlayer.Close();
            audioPlayer.GetType().GetField("PlayStateChanged", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(audioPlayer, null);
            VideoPlayer.Instance.Track = null;
            typeof(VideoPlayer).GetField("playStateChanged", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(VideoPlayer.Instance, null);
            base.Dispose();
        }

        /// <summary>Opens the feed at the URL from the store's open-feed page; returns its details once its episodes show.</summary>
        protected string OpenFeed(Uri feed, int episodeCount)
        {
            // Each step waits on the page text: first the search result named after the URL's last
            // segment, then the count of the episode list.
            Do("go /Views/StoreSearch.xaml?mode=Feed");
            Do("tap SearchCommand " + feed);
            Shows("Audio: " + feed.Segments.Last());
            Do("tap SelectCommand Audio.Items/0");
            return Shows("RemoteEpisodes: " + episodeCount + " item(s)");
        }

        protected void Launch(string startUri = null)
        {
            Phone = PhoneHost.Phone.Launch(typeof(Selrolia.WindowsPhone.App), startUri);
            // Launch waits until the audio subscriptions have loaded only when the start page is
            // the subscription list.
            var list = ((FrameworkElement)PhoneHost.Phone.Frame.Content).DataContext as Selrolia.WindowsPhone.ViewModels.SubscriptionListViewModel;
            if (list != null)
                Eventually(() => list.AudioSubscriptions.State == Selrolia.WindowsPhone.ViewModels.ListLoadState.Loaded);
        }

        /// <summary>Runs a PhoneHost command; returns the page as PhoneHost prints it.</summary>
        protected string Do(string command)
        {
            Phone.Execute(command);
            return Page;
        }

        protected string Page
        {
            get { return Phone.Describe().Replace("\r", ""); }
        }

        /// <summary>Waits until the page shows the text.</summary>
        protected string Shows(string text)
        {
            string page = null;
            try
            {
                // page keeps the last text read, so a timeout reports what the page actually
                // showed.
                Eventually(() => (page = Page).Contains(text));
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("The page did not show \"" + text + "\":\n" + page);
            }
            return page;
        }
    }
}
