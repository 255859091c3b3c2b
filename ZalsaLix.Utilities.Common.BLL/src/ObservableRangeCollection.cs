using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ZalsaLix.Utilities.Common.BLL
{
    /// <summary>
    /// ObservableCollection that adds many items with a single change notification.
    /// </summary>
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Adds the items, then raises one Reset change with the Count and indexer changes.
        /// </summary>
        public void AddRange(IEnumerable<T> collection)
        {
            CheckReentrancy();

            var added = false;
            foreach (var item in collection)
            {
                Items.Add(item);
                added = true;
            }

            if (!added)
            {
                return;
            }

            OnPropertyChanged(EventArgsCache.CountPropertyChanged);
            OnPropertyChanged(EventArgsCache.IndexerPropertyChanged);
            OnCollectionChanged(EventArgsCache.ResetCollectionChanged);
        }
    }
}
