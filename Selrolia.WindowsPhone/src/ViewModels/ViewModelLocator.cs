/*
 * Gives views one property per view model; most resolve their type from the Funq Container through
 * CreateViewModel. EpisodeDetails is instead taken from the FeedDetails view model's
 * SelectedEpisode. CreateViewModel caches each instance in a weak reference by type, so repeated
 * reads share an instance while it is alive and resolve a new one after it is collected. Container
 * must be set before any property is read.
 */
using System;
using System.Collections.Generic;
using Funq;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class ViewModelLocator
    {
        public Container Container { get; set; }

        /// <summary>
        /// Keyed by view model type; weak references let the cache hold an instance without keeping
        /// it alive.
        /// </summary>
        private readonly Dictionary<Type, WeakReference> instances = new Dictionary<Type, WeakReference>();

        public OpenFeedViewModel OpenFeed
        {
            get { return CreateViewModel<OpenFeedViewModel>(); }
        }

        public FeedDetailsViewModel FeedDetails
        {
            get { return CreateViewModel<FeedDetailsViewModel>(); }
        }

        public EpisodeDetailsViewModel EpisodeDetails
        {
            // Reading this goes through FeedDetails, so it may resolve that view model first.
            get { return this.FeedDetails.SelectedEpisode; }
        }

        public NowPlayingViewModel NowPlaying
        {
            get { return CreateViewModel<NowPlayingViewModel>(); }
        }

        public NowPlayingVideoViewModel NowPlayingVideo
        {
            get { return CreateViewModel<NowPlayingVideoViewModel>(); }
        }

        public SubscriptionListViewModel SubscriptionList
        {
            get { return CreateViewModel<SubscriptionListViewModel>(); }
        }

        public DownloadsViewModel Downloads
        {
            get { return CreateViewModel<DownloadsViewModel>(); }
        }

        public SettingsViewModel Settings
        {
            get { return CreateViewModel<SettingsViewModel>(); }
        }

        public DataUsageViewModel DataUsage
        {
            get { return CreateViewModel<DataUsageViewModel>(); }
        }

        public StoreViewModel Store
        {
            get { return CreateViewModel<StoreViewModel>(); }
        }

        public StoreCategoryViewModel StoreCategory
        {
            get { return CreateViewModel<StoreCategoryViewModel>(); }
        }

        public StoreSearchViewModel StoreSearch
        {
            get { return CreateViewModel<StoreSearchViewModel>(); }
        }

        /// <summary>
        /// Example: the first read of Settings finds no entry, resolves and stores it; a later read
        /// while it is alive returns that same instance; once it is collected, Target is null, so
        /// it resolves again and overwrites the entry.
        /// </summary>
        private T CreateViewModel<T>()
        {
            if (instances.ContainsKey(typeof(T)))
            {
                var target = instances[typeof(T)].Target;
                if (target != null)
                {
                    return (T)target;
                }
            }

            // Throws NullReferenceException if Container was never assigned.
            var resolve = Container.Resolve<T>();
            instances[typeof(T)] = new WeakReference(resolve);
            return resolve;
        }
    }
}
