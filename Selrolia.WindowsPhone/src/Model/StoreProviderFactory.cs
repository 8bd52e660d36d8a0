/*
 * Builds the fixed set of built-in store providers, Xbox Music then iTunes, and keeps the
 * separately supplied custom provider apart from them. The default provider is picked by name from
 * the current settings. Those settings are replaced whenever an ApplicationSettingsUpdated message
 * arrives, so each read of DefaultProvider reflects the latest settings.
 */
namespace Selrolia.WindowsPhone.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;

    using Selrolia.WindowsPhone.Messages;

    public class StoreProviderFactory : IStoreProviderFactory
    {
        private ApplicationSettings settings;

        private readonly IStoreProvider[] storeProviders;

        private readonly IStoreProvider customProvider;

        public StoreProviderFactory(ApplicationSettings settings, IMessenger messenger, HttpClient httpClient, IStoreProvider customProvider)
        {
            this.settings = settings;
            this.storeProviders = new IStoreProvider[]
                {
                    new XboxMusicStoreProvider(httpClient), new ITunesStoreProvider(httpClient)
                };
            this.customProvider = customProvider;
            // Swapping the settings reference here is why the field is not readonly; later
            // DefaultProvider reads see the new Store value without rebuilding the factory.
            messenger.Subscribe<ApplicationSettingsUpdated>(message => { this.settings = message.ApplicationSettings; });
        }

        public IStoreProvider DefaultProvider
        {
            get
            {
                // A stored name that matches neither provider falls back to the first entry, Xbox
                // Music, so with the two providers built in the constructor this never returns
                // null.
                return storeProviders.FirstOrDefault(x => x.Name == this.DefaultProviderName) ?? storeProviders.FirstOrDefault();
            }
        }

        private string DefaultProviderName
        {
            get
            {
                if (!string.IsNullOrEmpty(settings.Store))
                    return settings.Store;

                // With no explicit choice, a non-English culture such as "fr" selects iTunes while
                // "en" selects Xbox Music. The current thread's culture is read each time.
                if (System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant() != "en")
                    return ITunesStoreProvider.StoreName;

                return XboxMusicStoreProvider.StoreName;
            }
        }

        /// <summary>
        /// Not included in Providers, so it is never chosen as the default.
        /// </summary>
        public IStoreProvider CustomProvider
        {
            get { return this.customProvider; }
        }

        public IEnumerable<IStoreProvider> Providers
        {
            get { return this.storeProviders; }
        }
    }
}
