/*
 * Keeps a cache from each source item to its mapped item, so a source object keeps the same target
 * while it stays in the source. Adds insert at the source's starting index. Removes delete the
 * cached target and forget it. Every other change rebuilds the whole list. Subscription to the
 * source happens in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Selrolia.WindowsPhone.Infrastructure
{
    /// <summary>
    /// An observable collection of the items of a source collection mapped to another type,
    /// following the source's adds, removes and resets.
    /// </summary>
    public class MappedObservableCollection<TTarget, TSource> : ObservableCollection<TTarget>
    {
        private readonly ObservableCollection<TSource> source;
        private readonly Func<TSource, TTarget> map;
        /// <summary>
        /// Keyed by source item, so source items need stable equality and hashing. Equal duplicates
        /// share one target, and a null item makes the dictionary throw.
        /// </summary>
        private readonly Dictionary<TSource, TTarget> mapped = new Dictionary<TSource, TTarget>();

        public MappedObservableCollection(ObservableCollection<TSource> source, Func<TSource, TTarget> map)
        {
            this.source = source;
            this.map = map;
            source.CollectionChanged += OnSourceChanged;
            // Fills the list from the source's current items before any change event arrives.
            Reset();
        }

        private TTarget Map(TSource item)
        {
            TTarget target;
            if (!mapped.TryGetValue(item, out target))
            {
                // map runs once per distinct source item, until that item is removed.
                target = map(item);
                mapped[item] = target;
            }
            return target;
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        // Positions follow the source's, so items added at source index 3 land at
                        // index 3 here and the two lists stay aligned.
                        Insert(e.NewStartingIndex + i, Map((TSource)e.NewItems[i]));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (TSource item in e.OldItems)
                    {
                        // Remove takes the first equal target, and the cache entry goes with it,
                        // so re-adding the item maps it afresh.
                        Remove(Map(item));
                        mapped.Remove(item);
                    }
                    break;
                default:
                    // Replace, Move and Reset all fall through to a full rebuild.
                    Reset();
                    break;
            }
        }

        private void Reset()
        {
            Clear();
            // ToList takes a snapshot of the source before iterating.
            foreach (var item in source.ToList())
            {
                Add(Map(item));
            }
            // Cache entries for items no longer in the source are dropped. Entries for items that
            // remain are reused, so their targets survive the rebuild.
            foreach (var removed in mapped.Keys.Except(source).ToList())
            {
                mapped.Remove(removed);
            }
        }
    }
}
