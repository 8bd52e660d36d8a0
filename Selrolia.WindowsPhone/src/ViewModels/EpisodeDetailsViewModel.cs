/*
 * Presents an Episode for display in an episode list by turning its download state, playback
 * progress, date, duration and played/playable flags into label strings and opacities. The
 * constructor subscribes to the episode's PropertyChanged through a WeakEventListener. Each change
 * then refreshes the play command's CanExecute state and raises notifications for the derived
 * display properties. The finalizer disposes that listener. Commands is rebuilt on every read, and
 * callers use InvalidateAvailableCommands to make bindings read it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using Newtonsoft.Json;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class EpisodeDetailsViewModel : NotifyBase
    {
        /// <summary>
        /// 2^20 bytes, so reported sizes are binary megabytes.
        /// </summary>
        private const int BytesInMegaByte = 1048576;
        private readonly IMessenger messenger;
        private readonly ICommand episodeDetailsCommand;
        private readonly IUpdatableCommand playEpisodeCommand;
        private readonly IEnumerable<NamedCommand> otherCommands;
        private readonly WeakEventListener<PropertyChangedEventHandler, PropertyChangedEventArgs> episodePropertyChangedListener;
        /// <summary>
        /// Kept in a field so the delegate handed to the listener stays referenced for as long as
        /// this view model lives.
        /// </summary>
        private readonly EventHandler<PropertyChangedEventArgs> propertyChangedHandler;

        public EpisodeDetailsViewModel(Episode episode, IMessenger messenger, ICommand episodeDetailsCommand, IUpdatableCommand playEpisodeCommand, IEnumerable<NamedCommand> otherCommands)
        {
            this.messenger = messenger;
            Episode = episode;
            this.episodeDetailsCommand = episodeDetailsCommand;
            this.playEpisodeCommand = playEpisodeCommand;
            this.otherCommands = otherCommands;
            propertyChangedHandler = new EventHandler<PropertyChangedEventArgs>(Episode_PropertyChanged);
            // The first lambda adapts the generic handler to PropertyChangedEventHandler; the
            // other two attach and detach it on the current Episode.
            episodePropertyChangedListener = new WeakEventListener<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                propertyChangedHandler,
                h => new PropertyChangedEventHandler(h.Invoke),
                h => Episode.PropertyChanged += h,
                h => Episode.PropertyChanged -= h);
        }

        ~EpisodeDetailsViewModel()
        {
            episodePropertyChangedListener.Dispose();
        }

        private void Episode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (playEpisodeCommand != null)
                playEpisodeCommand.FireCanExecuteChanged();
            // Raised for every episode change, whichever property changed, since each of these
            // values reads several episode fields.
            OnPropertiesChanged("DownloadStatus", "Status", "ItemDisplayOpacity", "ItemPlayOpacity");
        }
        
        public void InvalidateAvailableCommands()
        {
            // Commands has no backing field, so this notification is the only way bindings learn
            // the executable set may differ.
            OnPropertyChanged("Commands");
        }

        public IList<NamedCommand> Commands
        {
            get 
            { 
                // Keeps only commands that can execute with this view model, and clones each one
                // for this view model, returning a new list on every read.
                return otherCommands.Where(c => c.Command.CanExecute(this)).Select(c => c.Clone(this)).ToList(); 
            }
        }

        public ICommand PlayEpisodeCommand { get { return playEpisodeCommand; } }
        public ICommand EpisodeDetailsCommand { get { return episodeDetailsCommand; } }

        /// <summary>
        /// Rounds up, so a 30.2-minute episode shows as 31.
        /// </summary>
        public string Duration { get { return string.Format(Strings.DurationInMinutesLabel, Math.Ceiling(Episode.Duration.TotalMinutes)); } }

        public Episode Episode { get; private set; }

        public string Status
        {
            get 
            {
                switch (Episode.DownloadStatus)
                {
                    case Model.DownloadStatus.Pending:
                        return Strings.EpisodePendingLabel;
                    case Model.DownloadStatus.Failed:
                        return Strings.EpisodeFailedLabel;
                    default:
                        // An unplayed episode with saved progress shows remaining time; for
                        // example, Duration 45:00 and position 10:30 leave 34.5 minutes, displayed
                        // as 35 of 45.
                        if (!Episode.Played && Episode.PlaybackPosition > TimeSpan.Zero)
                        {
                            var total = Episode.Duration; 
                            var remaining = total - Episode.PlaybackPosition;
                            var status = new StringBuilder();
                            status.Append(Episode.Date.ToString("d"));
                            status.AppendFormat(Strings.StatusLabelSeparator);
                            status.AppendFormat(Strings.TimeRemaining, Math.Ceiling(remaining.TotalMinutes), Math.Ceiling(total.TotalMinutes));
                            return status.ToString();
                        }
                        // Played or unstarted episodes show only the short date.
                        return Episode.Date.ToString("d");
                }

            }
        }

        public string DownloadStatus 
        {
            get
            {
                // A size of zero is treated as unknown rather than shown as 0.
                if (Episode.SizeInBytes != 0)
                    return string.Format(Strings.EpisodeDownloadingLabel, Episode.SizeInBytes / BytesInMegaByte);
                return Strings.EpisodeDownloadingUnknownSizeLabel;
            }
        }

        public double ItemDisplayOpacity
        {
            get
            {
                // Played episodes are dimmed to half opacity.
                if (Episode.Played)
                    return 0.5d;

                return 1d;
            }
        }

        public double ItemPlayOpacity
        {
            get
            {
                // Episodes that cannot play get a dimmed play control.
                if (Episode.CanPlay)
                    return 1d;

                return .5d;
            }
        }
    }
}
