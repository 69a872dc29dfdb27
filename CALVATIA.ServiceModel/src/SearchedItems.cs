/*
 * One page of search results: the items, the total Count matched, and the page's Offset and Limit,
 * with a UTC request time.
 */
using System;

namespace CALVATIA.ServiceModel
{
    public class SearchedItems<T>
    {
        public SearchedItems()
        {
            RequestedAt = DateTime.UtcNow;
        }

        public SearchedItems(T[] items)
        {
            Items = items;
            RequestedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Limit defaults to the number of items returned, so items must not be null here because
        /// its Length is read.
        /// </summary>
        public SearchedItems(T[] items, long count, int offset) : this(items, count, offset, items.Length) { }

        public SearchedItems(T[] items, long count, int offset, int limit)
        {
            Items = items;
            Count = count;
            Limit = limit;
            Offset = offset;
        }
        public virtual T[] Items { get; }
        public long Count { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
        public DateTime RequestedAt { get; set; }
    }
}
