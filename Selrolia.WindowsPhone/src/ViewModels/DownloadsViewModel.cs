/*
 * Presents the download queue as episode view models and turns the user's retry, cancel and status
 * taps into messenger posts. The constructor builds two named commands and a status command, then
 * wraps the incoming Episode collection in a MappedObservableCollection that calls CreateViewModel
 * for each episode. Each view model gets the same command instances. The commands never edit the
 * queue directly; they post DownloadEpisode, CancelDownloads or ShowMessageBox and leave the work
 * to whoever handles those messages.
 */
using System;
using System.Collections.ObjectModel;
using Selrolia.WindowsPhone.Infrastructure;
using System.Collections.Generic;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Resources;
using PhoneCommonStrings = Selrolia.PhoneCommon.Strings;

namespace Selrolia.WindowsPhone.ViewModels
{
  public class DownloadsViewModel
  {
    private IMessenger messenger;
    private DelegateCommand<EpisodeDetailsViewModel> showDownloadStatusCommand;
    private ICollection<NamedCommand> episodeCommands;
    private readonly IDictionary<Episode, EpisodeDetailsViewModel> episodeViewModelsMap
      = new Dictionary<Episode, EpisodeDetailsViewModel>();
    private readonly ObservableCollection<EpisodeDetailsViewModel> downloadQueue
      = new ObservableCollection<EpisodeDetailsViewModel>();

    public DownloadsViewModel(IMessenger messenger, ObservableCollection<Episode> downloadQueue)
    {
      this.messenger = messenger;
      // Retry is enabled only for Failed episodes, and Cancel only for Downloading or Pending
      // ones, so at most one of the two applies to an episode at a time.
      episodeCommands = new[]
                          {
                            CreateEpisodeNamedCommand(
                              Strings.RetryAction,
                              OnRetryDownload,
                              (vm) => vm.Episode.DownloadStatus == DownloadStatus.Failed),
                            CreateEpisodeNamedCommand(
                              PhoneCommonStrings.Actions.CancelAction,
                              OnCancelDownload,
                              (vm) => vm.Episode.DownloadStatus == DownloadStatus.Downloading
                                      || vm.Episode.DownloadStatus == DownloadStatus.Pending)
                          };
      // Both command fields are assigned before the mapped collection is created, because
      // CreateViewModel reads them for every view model it builds.
      showDownloadStatusCommand = new DelegateCommand<EpisodeDetailsViewModel>(OnShowDownloadStatus);

      this.downloadQueue = new MappedObservableCollection<EpisodeDetailsViewModel, Episode>(downloadQueue, CreateViewModel);
    }

    public ObservableCollection<EpisodeDetailsViewModel> DownloadQueue { get {return downloadQueue; }}

    private NamedCommand CreateEpisodeNamedCommand(string text,
                                                   Action<EpisodeDetailsViewModel> action,
                                                   Func<EpisodeDetailsViewModel, bool> canExecuteFunc)
    {
      return new NamedCommand(text, new DelegateCommand<EpisodeDetailsViewModel>(action, canExecuteFunc), null);
    }

    private void OnCancelDownload(EpisodeDetailsViewModel model)
    {
      // CancelDownloads takes a collection, so the single episode is wrapped in an array.
      messenger.Post(new CancelDownloads(new[] {model.Episode}));
    }

    private void OnRetryDownload(EpisodeDetailsViewModel model)
    {
      messenger.Post(new DownloadEpisode(model.Episode));
    }

    private EpisodeDetailsViewModel CreateViewModel(Episode episode)
    {
      return new EpisodeDetailsViewModel(episode, messenger, showDownloadStatusCommand, null, episodeCommands);
    }

    /// <summary>
    /// A Pending episode shows an information message. A Failed one shows an OK/Cancel box.
    /// </summary>
    private void OnShowDownloadStatus(EpisodeDetailsViewModel model)
    {
      if (model.Episode.DownloadStatus == DownloadStatus.Pending)
      {
        messenger.Post(new ShowMessageBox(Strings.EpisodePendingMessage, model.Episode.Title));
      }

      if (model.Episode.DownloadStatus == DownloadStatus.Failed)
      {
        // Result is read right after Post returns, so a retry happens only if the message handler
        // has set Result to OK by then.
        var msgBox = new ShowMessageBox(Strings.FailedDownloadMessage, model.Episode.Title, System.Windows.MessageBoxButton.OKCancel);
        messenger.Post(msgBox);
        if (msgBox.Result == System.Windows.MessageBoxResult.OK)
        {
          OnRetryDownload(model);
        }
      }
    }
  }
}
