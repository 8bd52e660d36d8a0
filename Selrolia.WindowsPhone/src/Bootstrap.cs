/*
 * Starts the application after the container has built it. Resolving Bootstrap constructs every
 * controller it takes. Start then loads subscriptions, sets up platform integration and routes web
 * requests. The constructor only stores its arguments, and nothing else happens until Start is
 * called.
 */
using System.Net;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Model.Tiles;
using Selrolia.WindowsPhone.ViewModels;

namespace Selrolia.WindowsPhone
{
    public class Bootstrap
    {
        readonly IMessenger messenger;
        readonly INavigationService navigationService;
        readonly BackgroundAudioPlayerController backgroundAudioPlayerController;
        readonly FeedCacheController feedCacheController;
        readonly VideoPlayerController videoPlayerController;
        readonly BackgroundAgentController backgroundAgentController;
        readonly ApplicationSettingsController applicationSettingsController;
        readonly MediaLibraryController mediaLibraryController;
        readonly LiveTileController liveTileController;
        readonly IWebRequestCreate webRequestCreate;
        readonly IFeedCache feedCache;
        readonly ISubscriptionService subscriptionService;        
        
        /// <summary>
        /// Each argument is stored unchanged, with no null checks. The factory in
        /// ApplicationComposition passes the arguments by position, so it must list them in this
        /// parameter order.
        /// </summary>
        public Bootstrap(
            IMessenger messenger,
            INavigationService navigationService,
            BackgroundAudioPlayerController backgroundAudioPlayerController,
            FeedCacheController feedCacheController,
            IWebRequestCreate webRequestCreate,
            IFeedCache feedCache,
            ISubscriptionService subscriptionService,
            BackgroundAgentController backgroundAgentController,
            ApplicationSettingsController applicationSettingsController,
            MediaLibraryController mediaLibraryController,
            VideoPlayerController videoPlayerController,
            LiveTileController liveTileController)
        {
            this.messenger = messenger;
            this.navigationService = navigationService;
            this.feedCacheController = feedCacheController;
            this.backgroundAudioPlayerController = backgroundAudioPlayerController;
            this.applicationSettingsController = applicationSettingsController;
            this.mediaLibraryController = mediaLibraryController;
            this.videoPlayerController = videoPlayerController;
            this.liveTileController = liveTileController;
            this.webRequestCreate = webRequestCreate;
            this.feedCache = feedCache;
            this.subscriptionService = subscriptionService;
            this.backgroundAgentController = backgroundAgentController;
        }

        public void Start()
        {
            subscriptionService.GetSubscriptions();                
            new PlatformIntegration(messenger, navigationService);

            // After these two calls, WebRequest.Create for any http or https URI in the process
            // goes through the injected creator, which ApplicationComposition sets to the client
            // HTTP stack. The return values are ignored, so a prefix that was already registered,
            // for example by an earlier Start, goes unreported.
            WebRequest.RegisterPrefix("http://", webRequestCreate);
            WebRequest.RegisterPrefix("https://", webRequestCreate);
        }
    }
}
