/*
 * Base for store pages. On a store error it shows a message and then leaves the store by going
 * back to a page whose URI is neither a store page nor the open-feed page.
 */
using System;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using Selrolia.WindowsPhone.Views;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class StoreViewModelBase : ViewModelBase
    {
        private readonly IMessenger messenger;
        private readonly INavigationService navigationService;

        public StoreViewModelBase(IMessenger messenger, INavigationService navigationService)
            : base(navigationService)
        {
            this.messenger = messenger;
            this.navigationService = navigationService;
        }

        protected void HandleStoreError()
        {
            // The message box is shown with an empty title.
            messenger.Post(new ShowMessageBox(Strings.StoreUnavailableMessage, ""));
            ExitStore();
        }

        protected void ExitStore()
        {
            // Any URI whose text contains /Store counts as a store page and is skipped.
            navigationService.GoBackTo(uri => !uri.OriginalString.Contains("/Store")
                && uri != ViewUris.OpenFeed);
        }
    }
}
