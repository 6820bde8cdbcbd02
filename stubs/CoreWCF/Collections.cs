// Stand-in for CoreWCF (not served on NuGet for net48): the CoreWCF.Collections.Generic
// collections that 020_MeltavexRemotingServerWcf casts to, written from those callers.
using System;
using System.Collections.ObjectModel;

namespace CoreWCF.Collections.Generic
{
    /// <summary>
    /// A list whose changes and reads are serialised on SyncRoot.
    /// </summary>
    public class SynchronizedCollection<T> : Collection<T>
    {
        internal object SyncRoot { get; } = new object();

        protected override void InsertItem(int index, T item)
        {
            lock (SyncRoot)
                base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            lock (SyncRoot)
                base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            lock (SyncRoot)
                base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            lock (SyncRoot)
                base.ClearItems();
        }

        /// <summary>
        /// A copy of the items, safe to enumerate while other threads change the collection.
        /// </summary>
        internal T[] Snapshot()
        {
            lock (SyncRoot)
            {
                var items = new T[Count];
                CopyTo(items, 0);
                return items;
            }
        }
    }

    /// <summary>
    /// A collection that holds at most one item of each type; adding a second item of a type throws.
    /// </summary>
    public class KeyedByTypeCollection<TItem> : KeyedCollection<Type, TItem>
    {
        protected override Type GetKeyForItem(TItem item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            return item.GetType();
        }

        internal T Find<T>()
        {
            foreach (var item in this)
            {
                if (item is T found)
                    return found;
            }
            return default(T);
        }
    }
}
