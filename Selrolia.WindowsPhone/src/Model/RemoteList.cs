/*
 * Represents one page of remotely loaded items plus a way to fetch the next page; a null fetch
 * delegate marks the last page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public class RemoteList<TItem>
    {
        private Func<Task<RemoteList<TItem>>> nextResults;

        public RemoteList(IEnumerable<TItem> items, Func<Task<RemoteList<TItem>>> nextResults)
        {
            this.nextResults = nextResults;
            this.Items = items;
        }

        public string Title { get; set; }
        public IEnumerable<TItem> Items { get; private set; }

        /// <summary>
        /// Returns null rather than a task when there are no more results, so callers should check
        /// HasMoreResults first.
        /// </summary>
        public Task<RemoteList<TItem>> LoadNextResults()
        {
            if (this.nextResults != null)
            {
                return this.nextResults();
            }

            return null;
        }

        public bool HasMoreResults
        {
            get { return this.nextResults != null; }
        }
    }
}
