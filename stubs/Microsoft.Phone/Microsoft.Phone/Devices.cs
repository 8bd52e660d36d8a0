// Stand-in for the phone's media history (the Music + Videos hub) and device status:
// the history records what the app writes to it; the status reports this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Devices
{
    public class MediaHistoryItem
    {
        public MediaHistoryItem()
        {
            PlayerContext = new Dictionary<string, string>();
        }

        public string Title { get; set; }
        public Stream ImageStream { get; set; }
        public string Source { get; set; }
        public IDictionary<string, string> PlayerContext { get; private set; }
    }

    public sealed class MediaHistory
    {
        private static readonly MediaHistory instance = new MediaHistory();

        public static MediaHistory Instance
        {
            get { return instance; }
        }

        public MediaHistoryItem NowPlaying { get; set; }

        /// <summary>The recent plays, newest first.</summary>
        public List<MediaHistoryItem> RecentPlays { get; } = new List<MediaHistoryItem>();

        /// <summary>The newly acquired items, newest first.</summary>
        public List<MediaHistoryItem> AcquiredItems { get; } = new List<MediaHistoryItem>();

        public void WriteRecentPlay(MediaHistoryItem item)
        {
            lock (RecentPlays)
                RecentPlays.Insert(0, item);
        }

        public void WriteAcquiredItem(MediaHistoryItem item)
        {
            lock (AcquiredItems)
                AcquiredItems.Insert(0, item);
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static long ApplicationCurrentMemoryUsage
        {
            get { return Process.GetCurrentProcess().WorkingSet64; }
        }

        public static long ApplicationPeakMemoryUsage
        {
            get { return Process.GetCurrentProcess().PeakWorkingSet64; }
        }

        /// <summary>
        /// This stub reports the memory that the GC can use on the host machine or container, not
        /// the phone's fixed cap on how much memory the app process may allocate.
        /// </summary>
        public static long ApplicationMemoryUsageLimit
        {
            get { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
        }
    }
}
