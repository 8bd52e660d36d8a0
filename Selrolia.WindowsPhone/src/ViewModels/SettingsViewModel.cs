/*
 * Backs the settings page, editing the object returned by ApplicationSettings.Clone rather than
 * the instance passed in. Only when the user leaves by back navigation is the edited object posted
 * in an ApplicationSettingsUpdated message; other ways of leaving post nothing. Properties turn
 * the enum and flag settings into the int and bool values the page binds, store selection converts
 * between a list index and a provider name, and commands open email compose and marketplace review
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;
using Selrolia.WindowsPhone.Resources;
using System.Globalization;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        private readonly IMessenger messenger;
        private readonly ApplicationSettings applicationSettings;
        private readonly IApplicationInformation applicationInformation;
        private readonly IStoreProviderFactory storeProviderFactory;
        private ICommand sendFeedbackCommand;
        private ICommand reviewCommand;
        private ICommand helpWithTranslationCommand;

        public SettingsViewModel(INavigationService navigationService, IMessenger messenger,
            ApplicationSettings applicationSettings,
            IApplicationInformation applicationInformation,
            IStoreProviderFactory storeProviderFactory)
            : base(navigationService)
        {
            this.messenger = messenger;
            this.applicationSettings = applicationSettings.Clone();
            this.applicationInformation = applicationInformation;
            this.storeProviderFactory = storeProviderFactory;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (e.NavigationMode == NavigationMode.Back)
            {
                // Edits are published only on back navigation; leaving any other way posts no
                // update.
                this.messenger.Post(new ApplicationSettingsUpdated(this.applicationSettings));
            }

            base.OnNavigatedFrom(e);
        }

        public string ApplicationVersion
        {
            get { return new Version(applicationInformation.ApplicationVersion).ToString(3); }
        }

        public int BackgroundAgentMode
        {
            get
            {
                // Exposed as int for index binding and cast straight back to the enum in the
                // setter.
                return (int)applicationSettings.BackgroundAgentMode;
            }
            set
            {
                applicationSettings.BackgroundAgentMode = (Model.BackgroundAgentMode)value;
            }
        }

        public bool DownloadOverWiFi
        {
            get
            {
                // True when the carrier network flag is absent.
                return (applicationSettings.TransferPreferences &
                    TransferPreferences.AllowCarrierNetwork) == TransferPreferences.None;
            }
            set
            {
                // Turning the option off first asks for confirmation, and the Result is read
                // straight after Post.
                if (!value)
                {
                    ShowMessageBox showMessageBox =
                        new ShowMessageBox(Strings.RestrictDownloadsToWiFiWarningMessage,
                        Strings.RestrictDownloadsToWiFiWarningTitle, MessageBoxButton.OKCancel);
                    this.messenger.Post(showMessageBox);
                    if (showMessageBox.Result != MessageBoxResult.OK)
                    {
                        // On anything but OK the notification is raised without changing settings,
                        // so the bound control shows the old value again.
                        this.OnPropertyChanged("DownloadOverWiFi");
                        return;
                    }
                }

                // true gives AllowRoaming alone; false gives AllowCarrierNetwork plus
                // AllowRoaming, so roaming stays allowed in both cases.
                applicationSettings.TransferPreferences =
                    value ? TransferPreferences.AllowRoaming :
                    (TransferPreferences.AllowCarrierNetwork | TransferPreferences.AllowRoaming);

                this.OnPropertyChanged("DownloadOverWiFi");
            }
        }

        public IEnumerable<IStoreProvider> AvailableStores
        {
            get
            {
                return this.storeProviderFactory.Providers;
            }
        }

        public int SelectedStoreIndex
        {
            get
            {
                // Compares with the factory's default provider name, not with
                // applicationSettings.Store; if no name matches, the result is the provider count,
                // one past the last index.
                string currentStore = this.storeProviderFactory.DefaultProvider.Name;
                int i = 0;
                foreach (var storeProvider in this.storeProviderFactory.Providers)
                {
                    if (storeProvider.Name == currentStore)
                    {
                        return i;
                    }
                    i++;
                }
                return i;
            }
            set
            {
                // The value must be less than the provider count, or First throws on the empty
                // sequence left by Skip.
                this.applicationSettings.Store = this.storeProviderFactory.Providers.Skip(value).First().Name;
            }
        }

        public ICommand SendFeedbackCommand
        {
            get
            {
                return sendFeedbackCommand
                    ?? (sendFeedbackCommand = new DelegateCommand(OnSendFeedback));
            }
        }

        private void OnSendFeedback()
        {
            // Opens the mail composer with a fixed recipient, subject and body.
            EmailComposeTask task = new EmailComposeTask()
            {
                To = "feedback@podcaster.example",
                Subject = "Podcaster",
                Body = "(English please)"
            };

            task.Show();
        }

        public ICommand ReviewCommand
        {
            get
            {
                return reviewCommand
                    ?? (reviewCommand = new DelegateCommand(OnReview));
            }
        }

        private void OnReview()
        {
            MarketplaceReviewTask task = new MarketplaceReviewTask();
            task.Show();
        }

        public bool ShowHelpWithTranslation
        {
            get
            {
                // True for every UI language except English.
                return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "en";
            }
        }

        public ICommand HelpWithTranslationCommand
        {
            get
            {
                return helpWithTranslationCommand
                    ?? (helpWithTranslationCommand = new DelegateCommand(OnHelpWithTranslation));
            }
        }

        private void OnHelpWithTranslation()
        {
            EmailComposeTask task = new EmailComposeTask()
            {
                To = "feedback@podcaster.example",
                Subject = "Podcaster",
                Body = string.Format("I'd like to help with the {0} translation of Podcaster.",
                    CultureInfo.CurrentUICulture.DisplayName)
            };

            task.Show();
        }
    }
}
