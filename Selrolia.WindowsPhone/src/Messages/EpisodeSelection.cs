/*
 * Only two underlying values: Next and NextUnheard equal Newest, while Latest and Queue equal
 * RecentlyPlayed.
 */
namespace Selrolia.WindowsPhone.Messages
{
    public enum EpisodeSelection
    {
        RecentlyPlayed = 1,
        Newest = 2,
        Next = Newest,
        NextUnheard = Newest,
        Latest = RecentlyPlayed,
        Queue = RecentlyPlayed,
    }
}
