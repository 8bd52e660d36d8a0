using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LinqToVisualTree
{
    /// <summary>
    /// LINQ to the visual tree, over VisualTreeAdapter.
    /// </summary>
    public static class TreeExtensions
    {
        /// <summary>The direct children of the element.</summary>
        public static IEnumerable<DependencyObject> Elements(this DependencyObject item)
        {
            return new VisualTreeAdapter(item).Children();
        }

        /// <summary>All the elements below the element, depth first.</summary>
        public static IEnumerable<DependencyObject> Descendants(this DependencyObject item)
        {
            // Pre-order: each child comes before its own subtree, and iterators nest one level per
            // tree depth.
            foreach (var child in item.Elements())
            {
                yield return child;

                foreach (var descendant in child.Descendants())
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// T is only a type test; the items stay typed as DependencyObject.
        /// </summary>
        public static IEnumerable<DependencyObject> Descendants<T>(this DependencyObject item)
        {
            return item.Descendants().Where(i => i is T);
        }

        /// <summary>The first element of the type below the element; with recursive false, among its children only.</summary>
        public static T GetFirstLogicalChildByType<T>(this DependencyObject item, bool recursive) where T : DependencyObject
        {
            // Returns null when nothing matches; with recursive set, the first match in
            // depth-first pre-order wins.
            var candidates = recursive ? item.Descendants() : item.Elements();
            return candidates.OfType<T>().FirstOrDefault();
        }
    }
}
