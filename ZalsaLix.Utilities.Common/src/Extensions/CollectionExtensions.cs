using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZalsaLix.Utilities.Common.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Removes every item that matches the predicate; returns how many were removed.
        /// </summary>
        public static int RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> match)
        {
            var toRemove = collection.Where(match).ToList();
            foreach (var item in toRemove)
            {
                collection.Remove(item);
            }
            return toRemove.Count;
        }
    }
}
