/*
 * Lock-holding list helpers that use the collection's non-generic ICollection.SyncRoot, so the
 * source must implement ICollection or the cast throws.
 */
using System.Collections.Generic;
using System.Threading;

namespace Selrolia.WindowsPhone.Extensions
{
	public static class ListExtensions
	{
		/// <summary>
		/// Copies the list while holding its SyncRoot, so the returned list can be read without
		/// locking.
		/// </summary>
		public static List<T> SafeClone<T>(this IList<T> source)
		{
			bool lockTaken = false;
			List<T> clone;
			try
			{
				Monitor.Enter(((System.Collections.ICollection)source).SyncRoot, ref lockTaken);
				clone = new List<T>(source);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(((System.Collections.ICollection)source).SyncRoot);
				}
			}
			return clone;
		}

		/// <summary>
		/// As an iterator, this takes the lock on the first MoveNext and holds it across yields
		/// until enumeration ends or the enumerator is disposed.
		/// </summary>
		public static IEnumerable<T> LinqLock<T>(this ICollection<T> source)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(((System.Collections.ICollection)source).SyncRoot, ref lockTaken);

				foreach (T item in source)
				{
					yield return item;
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(((System.Collections.ICollection)source).SyncRoot); 
				}
			}
		}
	}
}
