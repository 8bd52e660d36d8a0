/*
 * Wraps another feed loader and turns its failures into user interaction through the messenger.
 * Each load runs through Defend, which awaits the inner loader and, on a FeedLoadException, picks
 * a response by its Reason: an authentication prompt that can retry with new credentials, a format
 * error dialog, or a plain error message. Every failure path still rethrows, so callers get the
 * exception after the user has been told; only a successful attempt returns a feed.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using Microsoft.Phone.Controls;
using Selrolia.WindowsPhone.Resources;
using System.Windows;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Xml.Serialization;
using Selrolia.WindowsPhone.Messages;
using System.Net.NetworkInformation;

namespace Selrolia.WindowsPhone.Model
{
    public class InteractiveFeedLoader : IFeedLoader
    {
        private readonly IMessenger messenger;
        private readonly IFeedLoader innerLoader;

        public InteractiveFeedLoader(IMessenger messenger, IFeedLoader innerLoader)
        {
            this.messenger = messenger;
            this.innerLoader = innerLoader;
        }

        public Task<Feed> LoadFeed(Feed feed, int maxEpisodeCount)
        {
            // The lambda ignores its argument and uses the captured feed, which is the same object
            // Defend passes in, so a credential set inside Defend reaches the next attempt.
            return Defend(feed, f => innerLoader.LoadFeed(feed, maxEpisodeCount));
        }

        public Task<Feed> LoadFeed(Uri feedUri, NetworkCredential credential, int maxEpisodeCount)
        {
            return LoadFeed(new Feed(feedUri) { Credential = credential }, maxEpisodeCount);
        }

        /// <summary>
        /// Loops so an authentication failure can be retried any number of times; each pass either
        /// returns the loaded feed or ends by throwing.
        /// </summary>
        private async Task<Feed> Defend(Feed feed, Func<Feed,Task<Feed>> invoker)
        {
            while (true)
            {
                FeedLoadException error;

                try
                {
                    return await invoker(feed);
                }
                catch (FeedLoadException ex)
                {
                    error = ex;
                }
                catch(Exception ex)
                {
                    // Any exception other than FeedLoadException is treated as a format problem:
                    // the format dialog is shown and the exception rethrown.
                    ShowFeedFormatErrorDialog(feed.Source);
                    throw ex;
                }

                if (error.Reason == FeedLoadExceptionReason.AuthenticationRequired)
                {
                    var result = await ShowAuthenticationMessageBoxAsync(feed.Title, feed.Credential);

                    // Only LeftButton retries, with the credential the user entered stored on the
                    // feed; any other result rethrows the authentication error.
                    if (result.Result == CustomMessageBoxResult.LeftButton)
                    {
                        feed.Credential = result.Credential;
                        continue;
                    }

                    throw error;
                }
                else if (error.Reason == FeedLoadExceptionReason.UnsupportedFormat)
                {
                    ShowFeedFormatErrorDialog(feed.Source);
                    throw error;
                }

                // DownloadError gets the load error text; every other reason that reaches this
                // point gets the unavailable text.
                string message = error.Reason == FeedLoadExceptionReason.DownloadError
                    ? Strings.FeedLoadErrorMessage
                    : Strings.FeedUnavailableErrorMessage;

                messenger.Post(
                    new ShowMessageBox(
                        message,
                        Strings.FeedLoadErrorTitle
                        )
                    );

                throw error;
            }
        }

        private void ShowFeedFormatErrorDialog(Uri uri)
        {
            var message = new ShowMessageBox(Strings.FeedFormatErrorMessage, Strings.ErrorTitle, MessageBoxButton.OKCancel);

            messenger.Post(message);

            // Result is read straight after Post, so only an OK recorded while Post ran opens the
            // email draft naming the feed URI.
            if (message.Result == MessageBoxResult.OK)
            {
                var commentTask = new EmailComposeTask() {
                     To = "feedback@podcasts.example",
                     Subject = "Podcaster",
                     Body = "Unsupported feed format: " + uri
                 };

                 commentTask.Show();     
            }
        }

        private Task<ShowAuthenticationMessageBox> ShowAuthenticationMessageBoxAsync(string title, NetworkCredential credential)
        {
            var completionSource = new TaskCompletionSource<ShowAuthenticationMessageBox>();

            // The callback completes the task when the dialog reports its outcome; TrySetResult
            // keeps a second callback from throwing.
            messenger.Post(new ShowAuthenticationMessageBox(credential, message =>
            {
                completionSource.TrySetResult(message);
            })
            {
                // A feed without a title falls back to the generic caption.
                Caption = title ?? Strings.AuthenticationRequiredTitle, Text = Strings.AuthenticationRequiredMessage
            });

            return completionSource.Task;
        }
    }
}
