/*
 * Subscribes in its constructor to two messenger message types and answers each with a dialog. The
 * plain message box is modal, so its result is written back into the message before the handler
 * returns. The credential dialog is not modal, so its outcome arrives later through the message's
 * Callback.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using PhoneCommonStrings = Selrolia.PhoneCommon.Strings;

namespace Selrolia.WindowsPhone.Infrastructure
{
    /// <summary>
    /// Shows the dialogs that the view models and controllers ask for through the messenger.
    /// </summary>
    public class PlatformIntegration
    {
        private readonly IMessenger messenger;
        private readonly INavigationService navigationService;

        public PlatformIntegration(IMessenger messenger, INavigationService navigationService)
        {
            this.messenger = messenger;
            this.navigationService = navigationService;

            messenger.Subscribe<ShowMessageBox>(OnShowMessageBox);
            messenger.Subscribe<ShowAuthenticationMessageBox>(OnShowAuthenticationMessageBox);
        }

        private void OnShowMessageBox(ShowMessageBox message)
        {
            // MessageBox.Show blocks until the user closes the box, and the button pressed is
            // stored on the message itself for the sender to read.
            message.Result = MessageBox.Show(message.Text, message.Caption, message.Button);
        }

        private void OnShowAuthenticationMessageBox(ShowAuthenticationMessageBox message)
        {
            // Without an earlier credential, both fields start from an empty NetworkCredential.
            var credential = message.Credential ?? new NetworkCredential();
            var userName = new TextBox { Name = "UserName", Text = credential.UserName };
            var password = new PasswordBox { Name = "Password", Password = credential.Password };
            var fields = new StackPanel();
            fields.Children.Add(userName);
            fields.Children.Add(password);

            var messageBox = new CustomMessageBox
            {
                Caption = message.Caption,
                Message = message.Text,
                Content = fields,
                LeftButtonContent = Strings.OKButtonLabel,
                RightButtonContent = PhoneCommonStrings.Actions.CancelAction,
            };

            // This runs whichever way the box closes. The credential is rebuilt from the fields
            // even when the user cancels, so callers must check Result.
            messageBox.Dismissed += (sender, e) =>
            {
                message.Result = e.Result;
                message.Credential = new NetworkCredential(userName.Text, password.Password);
                message.Callback(message);
            };

            // Show returns immediately, and the message is completed only in the Dismissed
            // handler.
            messageBox.Show();
        }
    }
}
