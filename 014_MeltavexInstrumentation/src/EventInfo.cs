namespace Meltavex.Instrumentation
{
using System;
using System.Security;
using System.Runtime.Serialization;
using Meltavex.Common.Configuration;
using Meltavex.Security;

/// <summary>
/// This model organizes interaction with the Event logging system. This model has its origins in System Center Operation Manager's Event Logging system
/// and is basically the same, with the exception these are multi-thread and multi-process capable. Also, all of the types are simple primitives that
/// make it easier to consume accross SOAP web services and client applications in various languages.
/// </summary>
[Serializable]
[DataContract]
public class EventInfo : Event
{
    /// <summary>
    /// EventInfo adds no members. It exists as a distinct contract type derived from Event.
    /// </summary>
    public EventInfo()
    { }
}
}
