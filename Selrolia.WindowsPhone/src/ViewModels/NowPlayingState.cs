/*
 * Three now-playing phases: Opening (the zero default), Playing and Buffering.
 */
namespace Selrolia.WindowsPhone.ViewModels
{
    public enum NowPlayingState
    {
        Opening = 0,
        Playing = 1,
        Buffering = 2,
    }
}
