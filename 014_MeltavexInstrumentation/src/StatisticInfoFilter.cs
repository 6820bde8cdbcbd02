namespace Meltavex.Instrumentation
{
using System;
using System.Runtime.Serialization;

/// <summary>
/// Provides filtering by static components of a statistic; MachineName, MachineID, Name, Product, Property and
/// time ranges.
/// </summary>
[Serializable]
[DataContract]
public class StatisticInfoFilter : IItemFilter<StatisticInfo>
{
    /// <summary>
    /// Captures statistics for a given machine name.
    /// </summary>
    public string MachineName;

    /// <summary>
    /// Captures statistics for a given network site.
    /// </summary>
    public Guid? SiteUID;

    /// <summary>
    /// Captures statistics for a given machine ID.
    /// </summary>
    public string MachineID;

    /// <summary>
    /// Captures statistics that were updated after TimeRangeBegin.
    /// </summary>
    public DateTime? TimeRangeBegin;

    /// <summary>
    /// Captures statistics that were updated prior to TimeRangeEnd.
    /// </summary>
    public DateTime? TimeRangeEnd;

    /// <summary>
    /// The statistic that is being recorded.
    /// </summary>
    public string Name;

    /// <summary>
    /// The property of the statistic that is being recorded. 
    /// </summary>
    public string Property;

    /// <summary>
    /// Filter out only statistics that are the current statistic value or only statistics that are not the current statistic value.
    /// </summary>
    public bool? IsCurrent;

    /// <summary>
    /// The name of the product that collected the statistic.
    /// </summary>
    public string Product;

    /// <summary>
    /// Indicates if the specified item matches the filter. Returns true if it matchs, reutrns false if it does not.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public virtual bool Matches(StatisticInfo item)
    {
        // The non-short-circuit & means every clause is evaluated. An empty or null field matches
        // any value, and string fields are compared without regard to case.
        return (string.IsNullOrEmpty(MachineName) || string.Equals(MachineName, item.MachineName, StringComparison.InvariantCultureIgnoreCase))
            & (string.IsNullOrEmpty(MachineID) || string.Equals(MachineID, item.MachineID, StringComparison.InvariantCultureIgnoreCase))
            & (string.IsNullOrEmpty(Name) || string.Equals(Name, item.Name, StringComparison.InvariantCultureIgnoreCase))
            & (string.IsNullOrEmpty(Product) || string.Equals(Product, item.Product, StringComparison.InvariantCultureIgnoreCase))
            & (string.IsNullOrEmpty(Property) || string.Equals(Property, item.PropertyName, StringComparison.InvariantCultureIgnoreCase))
            & (!TimeRangeBegin.HasValue || (TimeRangeBegin < item.Updated))
            & (!TimeRangeEnd.HasValue || (TimeRangeEnd > item.Updated))
            & (!IsCurrent.HasValue || IsCurrent == item.IsCurrent);
    }
}
}
