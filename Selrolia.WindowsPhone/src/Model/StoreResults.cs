/*
 * Declares an internal class with no members in the model namespace.
 */
namespace Selrolia.WindowsPhone.Model
{
    internal class StoreResults
    {
    }
}
