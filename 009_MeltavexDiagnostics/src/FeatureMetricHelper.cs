/*
 * Records feature usage as timed operations. Each feature name gets one operation source per host,
 * which is created, registered with that host on first use, and cached statically. An instance
 * begins an operation when constructed and ends it on Dispose with the elapsed time and whether an
 * error was set, so it fits a using block. RecordUsage logs a single zero-length successful use
 * without any timing.
 */
using Meltavex.Diagnostics.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Meltavex.Diagnostics
{
    public class FeatureMetricHelper : IDisposable
    {
        /// <summary>
        /// A static cache shared across instances, so repeated use of a feature reuses one source
        /// per feature name and host key.
        /// </summary>
        private static readonly ConcurrentDictionary<StateWriterKey, IOperationStateWriter> _Writers
            = new ConcurrentDictionary<StateWriterKey, IOperationStateWriter>();

        /// <summary>
        /// Started at field initialization, just before BeginOperation runs, so the timing covers
        /// the instance's life until Dispose.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private readonly IOperationStateWriter _writer;
        private Exception _error;
        private bool _disposedValue;

        public FeatureMetricHelper(string featureName,
            IDiagnosticsHost host = null)
        {
            host = host ?? DiagnosticsHost.Current;

            _writer = GetWriter(featureName, host);

            _writer.BeginOperation();
        }

        public static void RecordUsage(string featureName,
            IDiagnosticsHost diagnoticsHost = null)
        {
            diagnoticsHost = diagnoticsHost ?? DiagnosticsHost.Current;

            var writer = GetWriter(featureName, diagnoticsHost);

            writer.BeginOperation();

            writer.EndOperation(0L, true);
        }

        private static IOperationStateWriter GetWriter(string featureName, IDiagnosticsHost host)
        {
            var key = new StateWriterKey(featureName, host);
            IOperationStateWriter writer;

            // If another thread adds the same key first, TryAdd fails and the stored writer is
            // used instead, so only the winning source is registered with the host.
            if (!_Writers.TryGetValue(key, out writer))
            {
                var source = new OperationStateSource(featureName, "Feature Usage", string.Empty);

                if (_Writers.TryAdd(key, source))
                {
                    host.Register((IOperationStateSource)source);
                    writer = source;
                }
                else
                {
                    writer = _Writers[key];
                }
            }
            return writer;
        }

        public bool Success
        {
            get
            {
                return _error == null;
            }
        }

        public Exception Error
        {
            get
            {
                return _error;
            }
            set
            {
                // Setting null is allowed only while no error is set; once an error is recorded,
                // Success stays false for the rest of the operation.
                if (value == null && _error != null)
                {
                    throw new NotSupportedException("An error once set for an operation, cannot be cleared.");
                }

                _error = value;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposedValue) return;

            if (disposing)
            {
                _stopwatch.Stop();

                // Elapsed time is given in TimeSpan ticks, as the writer expects. _disposedValue
                // ensures EndOperation is called at most once.
                _writer?.EndOperation(_stopwatch.Elapsed.Ticks, Success);
            }

            _disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
