/*
 * Empty class whose type alone can serve as a message key for Messenger.
 */
namespace Selrolia.WindowsPhone.Messages
{
    public class ApplicationActivated
    {
    }
}
