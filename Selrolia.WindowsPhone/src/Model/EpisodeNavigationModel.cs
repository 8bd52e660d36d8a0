using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// Defines a data object that is passed when navigating to the episode playback
    /// page.
    /// </summary>
    public class EpisodeNavigationModel
    {
        /// <summary>
        /// Gets or sets the episode selected for playback.
        /// </summary>
        public Episode Episode
        {
            // No check here, so the playback page receives whatever Episode was set, including
            // null.
            get;
            set;
        }       
    }
}
