/*
 * Names the three modes of the background agent; Disabled is the zero, default value.
 */
namespace Selrolia.WindowsPhone.Model
{
    public enum BackgroundAgentMode
    {
        Disabled,
        SyncOnly,
        Enabled
    }
}
