/*
 * Lists why an episode is downloaded, with None as the zero default.
 */
namespace Selrolia.WindowsPhone.Model
{
    public enum DownloadReason
    {
        None,
        Subscription,
        User,
        /// <summary>
        /// PinnedToOffline and OnDemand share User's value, so they are indistinguishable at run
        /// time.
        /// </summary>
        PinnedToOffline = User,
        OnDemand = User
    }
}
