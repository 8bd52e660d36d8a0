/*
 * Distinguishes audio from video media; AudioPodcast is an alias of Audio.
 */
namespace Selrolia.WindowsPhone.Model
{
    public enum MediaType
    {
        Audio,
        Video,
        AudioPodcast = Audio
    }
}
