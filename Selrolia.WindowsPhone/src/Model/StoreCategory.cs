/*
 * Holds an id and title for a store category, both fixed at construction.
 */
namespace Selrolia.WindowsPhone.Model
{
    public class StoreCategory
    {
        public StoreCategory(string id, string title)
        {
            this.Id = id;
            this.Title = title;
        }

        public string Id { get; private set; }
        public string Title { get; private set; }
    }
}
