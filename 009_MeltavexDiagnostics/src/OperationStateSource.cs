/*
 * Extends the lock-free counters of OperationStateSourceLight with timing facts kept under a lock:
 * the last start time, the longest duration, and the last success and error times. Each override
 * calls the base first. It then updates or reads its own fields under one private lock, so a
 * detail snapshot sees these four values consistent with one another.
 */
using System;
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics
{
    public class OperationStateSource : OperationStateSourceLight
    {
        #region Constructors

        public OperationStateSource(string name, string category)
            : base(name, category)
        { }

        public OperationStateSource(string name, string category, string subCategory)
            : base(name, category, subCategory)
        { }

        #endregion
        #region Methods

        protected override void BeginOperation()
        {
            base.BeginOperation();

            lock(_dataLocker)
            {
                _lastOperationStartUtc = DateTime.UtcNow;
            }

        }

        protected override void EndOperation(long elapsedTicks, bool success)
        {
            base.EndOperation(elapsedTicks, success);

            lock (_dataLocker)
            {
                // Keeps a running maximum. With calls of 300 and 120 ticks the stored max stays
                // 300, and MaxDuration reports it as a TimeSpan.
                if (elapsedTicks > _maxTicks)
                {
                    _maxTicks = elapsedTicks;
                }
                if (success)
                {
                    _lastSuccessTime = DateTime.UtcNow;
                }
                else
                {
                    _lastErrorTime = DateTime.UtcNow;
                }
            }

        }


        protected override OperationDetail GetDetail()
        {
            OperationDetail returnThis = base.GetDetail();

            lock(_dataLocker)
            {
                returnThis.LastStartUtc = _lastOperationStartUtc;
                returnThis.MaxDuration = TimeSpan.FromTicks(_maxTicks);
                returnThis.LastErrorUtc = _lastErrorTime;
                returnThis.LastSuccessUtc = _lastSuccessTime;
            }
            return returnThis;
        }




        #endregion

        #region Fields
        /// <summary>
        /// Stays DateTime.MinValue until the first BeginOperation. The two nullable times stay null
        /// until a success or failure ends a call.
        /// </summary>
        DateTime _lastOperationStartUtc;
        DateTime? _lastErrorTime;
        DateTime? _lastSuccessTime;
        long _maxTicks;
        private readonly Object _dataLocker = new Object();
        #endregion



    }
}
