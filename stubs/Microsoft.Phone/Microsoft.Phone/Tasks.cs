// Stand-in for the phone's launchers (Microsoft.Phone.Tasks): showing one records it and
// prints what the phone would open.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Tasks
{
    /// <summary>Stand-in phone: the launchers the app showed, in order.</summary>
    public static class ShownTasks
    {
        public static readonly List<object> All = new List<object>();

        internal static void Show(object task, string description)
        {
            lock (All)
                All.Add(task);
            Console.WriteLine("[phone opens] " + description);
        }
    }

    public class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            ShownTasks.Show(this, "e-mail to " + To + ", subject \"" + Subject + "\": " + Body);
        }
    }

    public class MarketplaceReviewTask
    {
        public void Show()
        {
            ShownTasks.Show(this, "the Store's review page for this app");
        }
    }
}
