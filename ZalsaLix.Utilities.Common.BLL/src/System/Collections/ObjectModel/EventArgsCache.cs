/*
 * Preallocated, shared event arguments for collection change notifications. Count, indexer and
 * reset notifications can reuse them instead of allocating new argument objects on every change.
 */
using System.Collections.Specialized;
using System.ComponentModel;

namespace System.Collections.ObjectModel
{
    internal static class EventArgsCache
    {
        internal static readonly PropertyChangedEventArgs CountPropertyChanged = new PropertyChangedEventArgs("Count");
        /// <summary>
        /// "Item[]" is the property name that data binding watches for indexer changes.
        /// </summary>
        internal static readonly PropertyChangedEventArgs IndexerPropertyChanged = new PropertyChangedEventArgs("Item[]");
        internal static readonly NotifyCollectionChangedEventArgs ResetCollectionChanged = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
    }
}
