/*
 * Declares the logging abstraction: one Write method that takes a line of text.
 */
namespace Selrolia.WindowsPhone.Diagnostics
{
    public interface ILog
    {
        void Write(string text);
    }
}
