namespace Meltavex.Instrumentation
{

using System;
using System.Diagnostics;

/// <summary>
/// Marks a logical operation for tracing. Creating an activity writes a start message and pushes the operation
/// on the logical operation stack; disposing it writes an end message with the elapsed time and pops the stack.
/// </summary>
public class Activity : IDisposable
{
    /// <summary>
    /// The stopwatch starts at construction and stops at dispose, so ElapsedTime keeps growing
    /// until the activity is disposed.
    /// </summary>
    Stopwatch stopwatch;
    bool _disposed;
    Logging _loggingProvider;

    public readonly Logging.Context Context;
    public readonly string Operation;

    /// <summary> The number of logical operations currently on the stack. </summary>
    public int StackCount
    {
        get { return Trace.CorrelationManager.LogicalOperationStack.Count; }
    }

    /// <summary> The time elapsed since the activity was started. </summary>
    public TimeSpan ElapsedTime
    {
        get { return stopwatch.Elapsed; }
    }

    public Activity(string operation) : this(operation, Logging.Default, null)
    { }

    public Activity(string operation, Logging.Context context) : this(operation, Logging.Default, context)
    { }

    public Activity(string operation, Logging loggingProvider) : this(operation, loggingProvider, null)
    { }

    public Activity(string operation, Logging loggingProvider, Logging.Context context)
    {
        this.Context = context;
        this.Operation = operation;
        _loggingProvider = loggingProvider;

        // start a new activity id only if none is active yet
        if (GetActivityId().Equals(Guid.Empty))
            SetActivityId(Guid.NewGuid());

        StartLogicalOperation(operation);
        // The timer starts after the operation is pushed, so the elapsed time does not include the
        // setup above it.
        stopwatch = Stopwatch.StartNew();
        WriteTraceStartMessage();
    }

    void IDisposable.Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The _disposed guard means a second Dispose writes no second end message and pops nothing
        // more from the stack.
        if (disposing && !_disposed)
        {
            try
            {
                _disposed = true;
                WriteTraceEndMessage();
            }
            finally
            {
                // The pop runs in finally so the logical stack is unwound even when writing the
                // end message throws.
                StopLogicalOperation();
            }
        }
    }

    void WriteTraceStartMessage()
    {
        WriteTraceMessage(TraceEventType.Start, string.Format("Begin Activity: '{0}'", this.Operation), null);
    }

    void WriteTraceEndMessage()
    {
        stopwatch.Stop();
        WriteTraceMessage(TraceEventType.Stop, string.Format("End Activity: '{0}'", this.Operation),
            string.Format("elapsed time is {0}.", stopwatch.Elapsed));
    }

    void WriteTraceMessage(TraceEventType eventType, string message, string details)
    {
        // Activity messages are logged at priority 6 (Activity / Debug). The default remote filter
        // in BasicStore drops this priority, so these messages stay local.
        _loggingProvider.LogEvent(eventType, 6, message, details, this.Context, null);
    }

    static Guid GetActivityId()
    {
        return Trace.CorrelationManager.ActivityId;
    }

    static Guid SetActivityId(Guid activityId)
    {
        return Trace.CorrelationManager.ActivityId = activityId;
    }

    static void StartLogicalOperation(string operation)
    {
        Trace.CorrelationManager.StartLogicalOperation(operation);
    }

    static void StopLogicalOperation()
    {
        // The count check prevents an exception when the stack has already been emptied by some
        // other code.
        if (Trace.CorrelationManager.LogicalOperationStack.Count > 0)
            Trace.CorrelationManager.StopLogicalOperation();
    }
}

}
