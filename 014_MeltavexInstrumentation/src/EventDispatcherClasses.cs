/*
 * Closes the generic store over the statistic, audit and event types so each one can serve as its
 * writer interface. The statistic store throws on any group addition.
 */
namespace Meltavex.Instrumentation
{
using System;
using System.Security;

internal class BasicStatisticStore : BasicStore<Statistic, StatisticFilter>, IStatisticWriter
{
	public void AddGroup(Statistic groupInfo, Statistic.StatisticProperty[] properties)
	{
		throw new NotSupportedException("Adding statistic groups is not supported by this store.");
	}
}

internal class BasicAuditStore : BasicStore<Audit, AuditFilter>, IAuditWriter
{ }

internal class BasicEventStore : BasicStore<Event, EventFilter>, IEventWriter
{ }


}
