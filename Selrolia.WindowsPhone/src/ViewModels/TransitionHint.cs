/*
 * Three hints: item details, new item, or an unrelated section.
 */
namespace Selrolia.WindowsPhone.ViewModels
{
    public enum TransitionHint
    {
        ItemDetails = 0,
        NewItem = 1,
        UnrelatedSection = 2,
    }
}
