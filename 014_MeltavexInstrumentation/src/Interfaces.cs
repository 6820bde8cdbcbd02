namespace Meltavex.Instrumentation
{
using System;
using System.Security;
using System.ServiceModel;

/// <summary>
/// Object for storing Audit objects remotely or  locally.
/// </summary>
public interface IAuditWriter : IItemWriter<Audit, AuditFilter> {}

/// <summary>
/// Object for storing Event objects remotely or  locally.
/// </summary>
public interface IEventWriter : IItemWriter<Event, EventFilter> {}

/// <summary>
/// Object for storing Statistic objects remotely or locally.
/// </summary>
public interface IStatisticWriter : IItemWriter<Statistic, StatisticFilter> 
{
    /// <summary>
    /// Implementations may reject this method; BasicStatisticStore always throws
    /// NotSupportedException.
    /// </summary>
    void AddGroup(Statistic groupInfo, Statistic.StatisticProperty[] properties);
}

/// <summary> Interface that provides the ability to accept events, statistics and audits. </summary>
public interface IInstrumentationManager
{
    /// <summary> Interface used for storing Audits. You may set the CustomItemHandler on this object to get a callback every time an item is added. </summary>
    IAuditWriter AuditStore { get; }

    /// <summary> Writer or collection point for Event objects. You may set the CustomItemHandler on this object to get a callback every time an item is added. </summary>
    IEventWriter EventStore { get; }

    /// <summary> Interface for receiving Statistic objects </summary>
    IStatisticWriter StatisticStore { get; }
}

/// <summary>
/// Object that provides basic routines for logging to files or remote services.
/// </summary>
public interface IItemWriter<Item, ItemFilter> where ItemFilter : IItemFilter<Item>
{
    /// <summary>
    /// Adds a new Item to the dispatch queue.
    /// </summary>
    /// <param name="newItem"></param>
    /// <remarks>
    /// If you attempt to add an event after the EventProvider is disabled, the event will be lost.
    /// </remarks>
    void Add(Item newItem);

    /// <summary>
    /// Each element is handled as if Add had been called for it individually.
    /// </summary>
    void AddRange (Item[] newItems);

    /// <summary>
    /// Filter is settable, so a writer's accepted items can be changed at runtime.
    /// </summary>
    ItemFilter Filter { get; set; }
    ItemFilter GetFilter();
    void SetFilter(ItemFilter value);
}

/// <summary>
/// Filters are applied before an item is traced, handled or queued.
/// </summary>
public interface IItemFilter<Item>
{
    bool Matches(Item item);
}

}
