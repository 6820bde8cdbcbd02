// Stand-in for one remote instrumentation store ("EventService", "AuditService" or "StatisticService"): the
// IItemWriter that 014 BasicStore looks up over .NET Remoting. It keeps every item it receives, in order.
using System;
using System.Collections.Generic;
using Meltavex.Instrumentation;

namespace InstrumentationStore
{
    public class ItemStore<Item, ItemFilter> : MarshalByRefObject, IItemWriter<Item, ItemFilter>
        where ItemFilter : IItemFilter<Item>
    {
        private readonly List<Item> _items = new List<Item>();

        /// <summary> Raised after each item is kept. </summary>
        public event Action<Item> Received;

        /// <summary> A copy of the items received so far. </summary>
        public Item[] Items
        {
            get { lock (_items) return _items.ToArray(); }
        }

        public void Add(Item newItem)
        {
            lock (_items) _items.Add(newItem);
            Received?.Invoke(newItem);
        }

        public void AddRange(Item[] newItems)
        {
            foreach (var item in newItems)
                Add(item);
        }

        public ItemFilter Filter { get; set; }
        public ItemFilter GetFilter() { return Filter; }
        public void SetFilter(ItemFilter value) { Filter = value; }

        /// <summary> The hosted instance lives as long as the process. </summary>
        public override object InitializeLifetimeService() { return null; }
    }
}
