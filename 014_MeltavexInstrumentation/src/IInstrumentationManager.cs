namespace Meltavex.Instrumentation
{
    // -------------------------------------------------------------------------
    /// <summary>
    /// Provides access to the main Meltavex.Instrumentation objects.
    /// </summary>
    public interface IInstrumentationManager
    {
        IEventWriter EventStore { get; }
        IAuditWriter AuditStore { get; }
        IStatisticWriter StatisticStore { get; }
    }
    // -------------------------------------------------------------------------
}
