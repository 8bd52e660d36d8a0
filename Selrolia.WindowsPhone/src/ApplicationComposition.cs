/*
 * Builds the Funq container for the phone app on top of the shared registrations from
 * CommonComposition.Create, adding feed loading, store providers, playback and cache controllers,
 * logging and view models. Each registration is a factory that runs only when its type is
 * resolved, so registration order does not matter: FeedDetailsViewModel can name StoreViewModel
 * before StoreViewModel is registered. Types registered without a reuse scope get Funq's default
 * container scope and are built once per container. Bootstrap and EpisodeDetailsViewModel opt out
 * with ReuseScope.None.
 */
using System.Net;
using System.Net.Browser;
using System.Net.Http;
using Selrolia.WindowsPhone.Diagnostics;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Model.Tiles;
using Selrolia.WindowsPhone.Messages;
using Funq;
using Selrolia.WindowsPhone.ViewModels;
using Microsoft.Phone.BackgroundAudio;

namespace Selrolia.WindowsPhone
{
    public class ApplicationComposition
    {
        public static Container Create()
        {
            var container = CommonComposition.Create();

            // The plain loader is stored under the name inner so the unnamed IFeedLoader can wrap
            // it. A request for IFeedLoader without a name never returns this object directly.
            container.Register<IFeedLoader>("inner", c => new FeedLoader(
                    c.ResolveNamed<HttpClient>("compressed"),
                    c.Resolve<IFeedParser>(),
                    c.Resolve<IFileSystem>()));

            // The unnamed IFeedLoader is the InteractiveFeedLoader wrapped around the inner
            // loader, so CustomStoreProvider, FeedDetailsViewModel and any other consumer asking
            // for IFeedLoader all get the wrapper.
            container.Register<IFeedLoader>(c => new InteractiveFeedLoader(
                    c.Resolve<IMessenger>(),
                    c.ResolveNamed<IFeedLoader>("inner")));

            container.Register(c => new CustomStoreProvider(
                    c.Resolve<IFeedLoader>()));
            
            container.Register(c => new XboxMusicStoreProvider(
                    c.ResolveNamed<HttpClient>("compressed")));
            
            container.Register(c => new ITunesStoreProvider(
                    c.ResolveNamed<HttpClient>("compressed")));
            
            container.Register<IStoreProviderFactory>(c => new StoreProviderFactory(
                    c.Resolve<ApplicationSettings>(), 
                    c.Resolve<IMessenger>(), 
                    c.ResolveNamed<HttpClient>("compressed"),
                    c.Resolve<CustomStoreProvider>()));

            // This is registered as a ready-made instance, so every resolve returns this same
            // object.
            container.Register<IDownloader>(new ReadWriteBackgroundDownloader());
            // ClientHttp is typed as IWebRequestCreate, so that interface is the inferred
            // registration type. Bootstrap resolves it under that type and installs it for http
            // and https requests.
            container.Register(WebRequestCreator.ClientHttp);

            // ReuseScope.None builds a new Bootstrap on each resolve. The controllers registered
            // below keep the default scope, so repeated resolves share those controllers.
            container.Register(c => new Bootstrap(
                    c.Resolve<IMessenger>(),
                    c.Resolve<INavigationService>(),
                    c.Resolve<BackgroundAudioPlayerController>(),
                    c.Resolve<FeedCacheController>(),
                    c.Resolve<IWebRequestCreate>(),
                    c.Resolve<IFeedCache>(),
                    c.Resolve<ISubscriptionService>(),
                    c.Resolve<BackgroundAgentController>(),
                    c.Resolve<ApplicationSettingsController>(),
                    c.Resolve<MediaLibraryController>(),
                    c.Resolve<VideoPlayerController>(),
                    c.Resolve<LiveTileController>())).ReusedWithin(ReuseScope.None);

            container.Register<IApplicationInformation>(c => new ApplicationInformation());
            
            container.Register(c => new MediaLibraryController(
                    c.Resolve<IMessenger>(),
                    c.Resolve<IFeedCache>()));
            
            container.Register(c => new BackgroundAgentController(
                    c.Resolve<IApplicationInformation>(),
                    c.Resolve<IMessenger>()));
            
            container.Register(c => new FeedCacheController(
                    c.Resolve<IMessenger>(),
                    c.Resolve<IFeedCache>(),
                    c.Resolve<FeedDownloadQueue>(),
                    c.Resolve<ISubscriptionService>()));
            
            // BackgroundAudioPlayer.Instance is the platform's own player and is passed in
            // directly rather than resolved. The facade registered below wraps the same instance.
            container.Register(c => new BackgroundAudioPlayerController(
                    BackgroundAudioPlayer.Instance,
                    c.Resolve<IMessenger>(),
                    c.Resolve<INavigationService>(),
                    c.Resolve<IFeedCache>(),                    
                    c.Resolve<ISubscriptionService>()));

            container.Register(c => new VideoPlayerController(
                    c.Resolve<IMessenger>(),
                    c.Resolve<INavigationService>(),
                    c.Resolve<IFeedCache>()));

            container.Register<IBackgroundAudioPlayerFacade>(c => new BackgroundAudioPlayerFacade(
                BackgroundAudioPlayer.Instance));

            // Anything that resolves ILog from this container gets a NullLog.
            container.Register<ILog>(c => new NullLog());

            RegisterViewModels(container);

            return container;
        }

        /// <summary>
        /// Called last by Create, although the lazy factories would also work in any order.
        /// </summary>
        static void RegisterViewModels(Container container)
        {
            // This single EpisodeNavigationModel instance is returned by every resolve.
            container.Register(new EpisodeNavigationModel());

            container.Register(c => new FeedDetailsViewModel(
                c.Resolve<INavigationService>(),
                c.Resolve<IFeedCache>(),
                c.Resolve<IFeedLoader>(),                
                c.Resolve<IMessenger>(),
                c.Resolve<ISubscriptionService>(),
                c.Resolve<StoreViewModel>()));

            // Each resolve reads SelectedEpisode from the shared FeedDetailsViewModel instead of
            // building a new object. ReuseScope.None stops the container from caching the first
            // episode, so later selections are seen.
            container.Register<EpisodeDetailsViewModel>(c => c.Resolve<FeedDetailsViewModel>().SelectedEpisode)
                .ReusedWithin(ReuseScope.None);

            container.Register(c => new NowPlayingViewModel(
                c.Resolve<IBackgroundAudioPlayerFacade>(),
                c.Resolve<IMessenger>(),
                c.Resolve<INavigationService>()));

            container.Register(c => new NowPlayingVideoViewModel(
                VideoPlayer.Instance,
                c.Resolve<IMessenger>(),
                c.Resolve<INavigationService>(),
                c.Resolve<IBackgroundAudioPlayerFacade>()));

            container.Register(c => new OpenFeedViewModel(c.Resolve<INavigationService>(), c.Resolve<ISubscriptionService>(),
                c.Resolve<IMessenger>(), c.Resolve<StoreViewModel>(), c.Resolve<IFeedCache>()));
            
            container.Register(c => new SubscriptionListViewModel(
                c.Resolve<INavigationService>(),
                c.Resolve<IFeedCache>(),
                c.Resolve<ISubscriptionService>(),
                c.Resolve<IMessenger>()));

            // Only the QueuedEpisodes collection of the resolved FeedDownloadQueue is passed, not
            // the queue itself.
            container.Register(c => new DownloadsViewModel(
                c.Resolve<IMessenger>(),
                c.Resolve<FeedDownloadQueue>().QueuedEpisodes));

            container.Register(c => new SettingsViewModel(
                c.Resolve<INavigationService>(),
                c.Resolve<IMessenger>(),
                c.Resolve<ApplicationSettings>(),
                c.Resolve<IApplicationInformation>(),
                c.Resolve<IStoreProviderFactory>()));

            container.Register(c => new DataUsageViewModel(
                c.Resolve<IFeedCache>(),
                c.Resolve<INavigationService>(),
                c.Resolve<IFileSystem>()));

            // FeedDetailsViewModel, OpenFeedViewModel, StoreCategoryViewModel and
            // StoreSearchViewModel all resolve this, so under the default scope they share one
            // store view model.
            container.Register(c => new StoreViewModel(
                c.Resolve<IStoreProviderFactory>(),
                c.Resolve<IMessenger>(),
                c.Resolve<INavigationService>(),
                c.Resolve<IFeedCache>()));
            
            container.Register(c => new StoreCategoryViewModel(
                c.Resolve<IStoreProviderFactory>(),
                c.Resolve<IMessenger>(),
                c.Resolve<INavigationService>(),
                c.Resolve<StoreViewModel>(),
                c.Resolve<IFeedCache>()));
            
            container.Register(c => new StoreSearchViewModel(
                c.Resolve<IStoreProviderFactory>(),
                c.Resolve<IMessenger>(),
                c.Resolve<INavigationService>(),
                c.Resolve<StoreViewModel>(),
                c.Resolve<IFeedCache>()));
        }
    }
}
