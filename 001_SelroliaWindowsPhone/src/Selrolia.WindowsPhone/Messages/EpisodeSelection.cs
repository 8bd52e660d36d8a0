namespace Selrolia.WindowsPhone.Messages
{
    public enum EpisodeSelection
    {
        RecentlyPlayed = 1,
        Newest = 2,
    }
}
