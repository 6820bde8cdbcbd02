/*
 * Bundles one event store, one audit store and one statistic store behind the instrumentation
 * manager interface and disposes them together. The parameterless constructor sets no remote
 * address, so items still reach the trace output and any custom handler but are never uploaded.
 * The second constructor points all three stores at the same remote host and port.
 */
namespace Meltavex.Instrumentation
{
using System;
using System.Security;

public class BasicInstrumentationManager : IInstrumentationManager, IDisposable
{
    bool _isDisposed;
    IEventWriter _eventStore;
    IAuditWriter _auditStore;
    IStatisticWriter _statisticStore;

    public BasicInstrumentationManager()
    {
        _eventStore = new BasicEventStore();
        _auditStore = new BasicAuditStore();
        _statisticStore = new BasicStatisticStore();
    }

    public BasicInstrumentationManager(string remoteAddress, int remotePort)
    {
        _eventStore = new BasicEventStore { RemoteAddress = remoteAddress, RemotePort = remotePort };
        _auditStore = new BasicAuditStore { RemoteAddress = remoteAddress, RemotePort = remotePort };
        _statisticStore = new BasicStatisticStore { RemoteAddress = remoteAddress, RemotePort = remotePort };
    }

    public IEventWriter EventStore
    {
        get { return _eventStore; }
    }

    public IAuditWriter AuditStore
    {
        get { return _auditStore; }
    }

    public IStatisticWriter StatisticStore
    {
        get { return _statisticStore; }
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing,
    /// releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources; <c>false</c>
    /// to releases only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                // Each store is disposed only if it implements IDisposable; a BasicStore signals
                // its upload thread and joins it, so this call blocks until that thread finishes
                // its current pass.
                IDisposable disp = null;

                // Dispose managed resources
                disp = _eventStore as IDisposable;
                if (disp != null) disp.Dispose();
                disp = _auditStore as IDisposable;
                if (disp != null) disp.Dispose();
                disp = _statisticStore as IDisposable;
                if (disp != null) disp.Dispose();
            }

            // The fields are cleared even when disposing is false, so after disposal the three
            // store properties return null.
            _eventStore = null;
            _auditStore = null;
            _statisticStore = null;
        }
        // The flag is set outside the check, and any later call skips all of the work above.
        _isDisposed = true;
    }
}
}
