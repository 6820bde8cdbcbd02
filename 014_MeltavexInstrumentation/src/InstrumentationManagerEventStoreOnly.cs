/*
 * An IInstrumentationManager that exposes only the given event writer; asking it for the audit or
 * statistic store throws NotSupportedException. All three members are explicit, so they are
 * reachable only through the interface.
 */
using System;

namespace Meltavex.Instrumentation
{
    public class InstrumentationManagerEventStoreOnly : IInstrumentationManager
    {
        private readonly IEventWriter _eventStore;

        public InstrumentationManagerEventStoreOnly(IEventWriter eventStore)
        {
            _eventStore = eventStore;
        }

        IEventWriter IInstrumentationManager.EventStore => _eventStore;

        IAuditWriter IInstrumentationManager.AuditStore => throw new NotSupportedException();

        IStatisticWriter IInstrumentationManager.StatisticStore => throw new NotSupportedException();
    }
}
