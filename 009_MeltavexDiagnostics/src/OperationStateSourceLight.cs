/*
 * Tracks call statistics for one named operation. Callers report starts and ends through
 * IOperationStateWriter, and readers get an OperationDetail snapshot through
 * IOperationStateSource. Counters are 64-bit fields changed with Interlocked, so recording takes
 * no lock. Two EventsPerSecondHelper instances turn completions and errors into per-second rates.
 * The explicit interface members forward to protected virtual methods, so a subclass can add its
 * own data around the base bookkeeping. Averages, success rate and in-process count are computed
 * at read time.
 */
using System;
using System.Diagnostics;

using System.Threading;

using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics
{
    public class OperationStateSourceLight : IOperationStateSource, IOperationStateWriter
    {
        #region Constructors

        public OperationStateSourceLight(string name, string category)
        {
            Name = name;
            Category = category;
            // Qualifier is built once here, and the interface property returns it as is. In the
            // two-argument form the SubCategory field stays null.
            Qualifier = new OperationQualifier() {Category = category, Name= name};

        }

        public OperationStateSourceLight(string name, string category, string subCategory)
        {
            Name = name;
            Category = category;
            SubCategory = subCategory;
            Qualifier = new OperationQualifier() { Category = category, SubCategory = subCategory, Name = name };
        }
        #endregion

        #region Properties

        public readonly OperationQualifier Qualifier;
        public readonly string Name;
        public readonly string Category;
        public readonly string SubCategory;

        private double SuccessRate
        {
            get
            {
                // The rate divides by completed calls, not started ones, so unfinished calls don't
                // count. With 8 completed and 2 errors it returns 6 / 8 = 0.75. With none
                // completed it returns NaN rather than dividing by zero.
                long totalStarted = Interlocked.Read(ref _totalCallsCompleted);
                long totalErrors = Interlocked.Read(ref _errors);
                long totalSuccess = totalStarted - totalErrors;

                if (totalStarted == 0)
                {
                    return Double.NaN;
                }
                return ((double)totalSuccess) / (double)totalStarted;
            }
        }

        private double OperationsPerSecond
        {
            get
            {
                return _operationPerSecondHelper.GetEventsPerSecond();
            }
        }

        private double ErrorsPerSecond
        {
            get
            {
                return _errorsPerSecondHelper.GetEventsPerSecond();
            }
        }

        private TimeSpan AverageTimePerOperation
        {
            get
            {
                long totalStarted = Interlocked.Read(ref _totalCallsCompleted);
                long totalElapsedTicks = Interlocked.Read(ref _totalElapsedTicks);
                if (totalStarted == 0)
                {
                    return TimeSpan.Zero;
                }
                // Integer division truncates the tick average, so 1000 total ticks over 3 calls
                // gives 333 ticks. With no completed calls the average is zero.
                return TimeSpan.FromTicks((long)(totalElapsedTicks / totalStarted));
            }

        }

        private long OperationsInProcess
        {
            get
            {
                // Counts calls that have begun but not yet ended; for example, 10 started and 7
                // completed gives 3.
                return TotalCallsStarted - TotalCallsCompleted;
            }
        }

        public long TotalCallsStarted
        {
            get
            {
                return Interlocked.Read(ref _totalCallsStarted);
            }
        }

        public long TotalCallsCompleted
        {
            get
            {
                return Interlocked.Read(ref _totalCallsCompleted);
            }
        }

        public long Errors
        {
            get
            {
                return Interlocked.Read(ref _errors);
            }
        }

        public long TotalElapsedTicks
        {
            get
            {
                return Interlocked.Read(ref _totalElapsedTicks);
            }
        }

        public long TotalErrorTicks
        {
            get
            {
                return Interlocked.Read(ref _totalErrorTicks);
            }
        }

        public long TotalSuccessTicks
        {
            get
            {
                // Success time is whatever elapsed time was not charged to failed calls.
                return this.TotalElapsedTicks - this.TotalErrorTicks;
            }
        }


        #endregion
        #region Methods

        protected virtual void BeginOperation()
        {
            Interlocked.Increment(ref _totalCallsStarted);

        }

        /// <summary>
        /// Every completion adds to the call total, the elapsed ticks and the operations-per-second
        /// rate. A failure also adds to the error count, error ticks and error rate, so error
        /// figures are counted inside the overall figures.
        /// </summary>
        protected virtual void EndOperation(long elapsedTicks, bool success)
        {
            Interlocked.Increment(ref _totalCallsCompleted);
            Interlocked.Add(ref _totalElapsedTicks, elapsedTicks);
            _operationPerSecondHelper.RecordEvent();
            if(!success)
            {
                Interlocked.Increment(ref _errors);
                Interlocked.Add(ref _totalErrorTicks, elapsedTicks);
                _errorsPerSecondHelper.RecordEvent();
            }
        }

        protected virtual OperationDetail GetDetail()
        {
            // Each property is read separately, so the snapshot is built from several independent
            // reads rather than one atomic view. TotalSuccesses is completed minus errors.
            return new OperationDetail()
            {
                Category = this.Category,
                SubCategory = this.SubCategory,
                AverageDuration = AverageTimePerOperation,
                ErrorsPerSecond = ErrorsPerSecond,
                Name = Name,
                OperationsInProcess = OperationsInProcess,
                OperationsPerSecond = OperationsPerSecond,
                SuccessRate = SuccessRate,
                TotalCalls = TotalCallsStarted,
                TotalCompletedOperations = TotalCallsCompleted,
                TotalErrors = Errors,
                TotalSuccesses = TotalCallsCompleted - Errors,
                TotalDuration = TimeSpan.FromTicks(TotalElapsedTicks),
                TotalErrorDuration = TimeSpan.FromTicks(TotalErrorTicks),
                TotalSuccessDuration = TimeSpan.FromTicks(TotalSuccessTicks),
            };
        }
        void IOperationStateWriter.BeginOperation()
        {
            this.BeginOperation();
        }

        void IOperationStateWriter.EndOperation(long elapsedTicks)
        {
            this.EndOperation(elapsedTicks, true);
        }

        void IOperationStateWriter.EndOperation(long elapsedTicks, Exception ex)
        {
            // A null exception counts as success, and any non-null exception records a failure.
            this.EndOperation(elapsedTicks, ex == null);
        }

        void IOperationStateWriter.EndOperation(long elapsedTicks, bool success)
        {
            this.EndOperation(elapsedTicks, success);
        }

        OperationQualifier IOperationStateSource.Qualifier
        {
            get { return this.Qualifier; }
        }

        OperationDetail IOperationStateSource.GetDetail()
        {
            return this.GetDetail();
        }


        #endregion
        #region Status





        /// <summary>
        /// Computes an events-per-second rate over windows of at least one second. Each record or
        /// read checks whether the current window has run a second. If it has, the window is
        /// closed, and the rate reported is that closed window's count over its real length, not a
        /// live figure.
        /// </summary>
        class EventsPerSecondHelper
        {
            readonly Object _locker = new Object();
            readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            int _events;
            double _eventsPerSecond;

            public double GetEventsPerSecond()
            {
                this.CheckForReset();
                return _eventsPerSecond;
            }

            public void RecordEvent()
            {
                this.CheckForReset();
                Interlocked.Increment(ref _events);
            }

            void CheckForReset()
            {
                // Calls made within the current window return here without taking the lock.
                if(this._stopwatch.ElapsedMilliseconds < 1000)
                {
                    return;
                }

                int toReport;
                TimeSpan elapsed;

                lock (_locker)
                {

                    // Checked again under the lock, because another thread may have closed the
                    // window and restarted the stopwatch between the first check and getting the
                    // lock.
                    if (this._stopwatch.ElapsedMilliseconds < 1000)
                    {
                        return;
                    }

                    // The count is swapped to zero atomically, so events recorded by other threads
                    // are not lost. A window lasts until the next call, so it can run past a
                    // second. For example, 250 events over 1.25 s gives 200, and 10 events
                    // followed by 5 idle seconds gives 2.
                    toReport = Interlocked.Exchange(ref _events, 0);
                    elapsed = _stopwatch.Elapsed;
                    _stopwatch.Restart();



                }

                // The division runs outside the lock. Until the first window closes, the rate
                // stays zero.
                _eventsPerSecond = ((double)toReport) / elapsed.TotalSeconds;

            }


        }


        #endregion
        #region Fields

        /// <summary>
        /// Read and changed only through Interlocked, which keeps 64-bit updates whole even in
        /// 32-bit processes.
        /// </summary>
        long _totalCallsStarted;
        long _totalCallsCompleted;
        long _errors;
        long _totalElapsedTicks;
        long _totalErrorTicks;


        /// <summary>
        /// One helper rates all completions, and the other rates only failed ones.
        /// </summary>
        readonly OperationStateSourceLight.EventsPerSecondHelper _operationPerSecondHelper = new EventsPerSecondHelper();
        readonly OperationStateSourceLight.EventsPerSecondHelper _errorsPerSecondHelper = new EventsPerSecondHelper();
        #endregion


    }
}
