/*
 * An empty message whose type alone is the signal; it carries no data.
 */
namespace Selrolia.WindowsPhone.Messages
{
    public class ApplicationObscured
    {
    }
}
