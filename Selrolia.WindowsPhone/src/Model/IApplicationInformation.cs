/*
 * Read-only facts about the running app: version, product id and a low-end-device flag.
 */
namespace Selrolia.WindowsPhone.Model
{
    public interface IApplicationInformation
    {
        string ApplicationVersion { get; }

        string ProductId { get; }

        bool IsLowEndDevice { get; }
    }
}
