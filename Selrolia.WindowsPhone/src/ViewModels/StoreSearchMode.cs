/*
 * The store search page's mode; ViewUris.StoreSearch writes its name into the query.
 */
namespace Selrolia.WindowsPhone.ViewModels
{
    public enum StoreSearchMode
    {
        Search = 0,
        Feed = 1,
    }
}
