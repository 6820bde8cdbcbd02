/*
 * Lets the event and audit filters apply to their info subtypes by handing each item to the base
 * filter's Matches, so the matching rules stay the same.
 */
namespace Meltavex.Instrumentation
{
    
using System;

[Serializable]
[System.Runtime.Serialization.DataContract]
public class AuditInfoFilter : AuditFilter, IItemFilter<AuditInfo>
{
    public bool Matches(AuditInfo item)
    {
        return base.Matches(item);
    }
}

[Serializable]
[System.Runtime.Serialization.DataContract]
public class EventInfoFilter : EventFilter, IItemFilter<EventInfo>
{
    public bool Matches(EventInfo item)
    {
        return base.Matches(item);
    }
}

}
