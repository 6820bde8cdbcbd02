/*
 * Times one operation and reports its start, and its elapsed ticks and success at the end, to an
 * IOperationStateWriter. Writers made from instance name, category and subcategory are kept in a
 * process-wide cache, so helpers with the same three names share one writer, which is registered
 * with DiagnosticsHost.Current only when it is first added. By default the constructors start
 * timing at once and Dispose ends it, so a using block times its body. Setting Error before the
 * end makes the report a failure.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Meltavex.Diagnostics
{
	public class OperationStateHelper : IDisposable
	{
        /// <summary>
        /// Static, so it is shared by every helper in the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IOperationStateWriter> _Writers = new ConcurrentDictionary<string, IOperationStateWriter>();
        private readonly IOperationStateWriter _writer;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private bool _isStarted = false;
        private Exception _error;

        public OperationStateHelper(string instanceName, string category, string subCategory):this(instanceName, category, subCategory, true)
        {
            
        }

        public OperationStateHelper(string instanceName, string category, string subCategory, bool isAutomatic)
        {
            // For example, category "Db", subCategory "Query" and instance "A" give the key
            // "Db.Query.A".
            var writerKey = category + "." + subCategory + "." + instanceName;
            if (_Writers.ContainsKey(writerKey) && _Writers[writerKey] != null)
            {
                _writer = _Writers[writerKey];
            }
            else
            {
                var source = new OperationStateSource(instanceName, category, subCategory);
                // TryAdd fails if another thread added the same key after the check above; that
                // thread's writer is then used, and this source is never registered.
                if (_Writers.TryAdd(writerKey, source))
                {
                    DiagnosticsHost.Current.Register(source);
                    _writer = source;
                }
                else
                {
                    _writer = _Writers[writerKey];
                }
            }

            if (isAutomatic)
            {
                BeginOperation();
            }
        }

        public OperationStateHelper(IOperationStateWriter writer):this(writer, true)
        {
            
        }

        public OperationStateHelper(IOperationStateWriter writer, bool isAutomatic)
        {
            // Writer calls use ?., so with a null writer the operation is still timed but nothing
            // is reported.
            _writer = writer;
            if (isAutomatic)
            {
                BeginOperation();
            }
        }

        public bool Success => _error == null;

        public Exception Error
        {
            get => _error;
            set
            {
                // An error can be replaced by another error but never set back to null, so Success
                // cannot turn true again.
                if (value==null && _error!=null)
                {
                    throw new NotSupportedException("An error once set for an operation, cannot be cleared.");
                }
                _error = value;
            }
        }

        public void BeginOperation()
        {
            // Calling this again while started does nothing, so the writer sees one begin per end.
            // Each operation is timed from zero.
            if (!_isStarted)
            {
                _stopwatch.Restart();
                _writer?.BeginOperation();
                _isStarted = true;
            }
        }

        public void EndOperation()
        {
            if (_isStarted)
            {
                _stopwatch.Stop();
                // The writer takes TimeSpan ticks, so Elapsed is used (Stopwatch ticks differ with Stopwatch.Frequency).
                _writer?.EndOperation(_stopwatch.Elapsed.Ticks, Success);
                _isStarted = false;
            }
        }

        #region IDisposable Support
        private bool _disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // Only the first Dispose ends the operation; later calls do nothing.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    EndOperation();
                }

                
                _disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
