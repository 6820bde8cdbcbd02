/*
 * Represents one product's connect point together with the result of its latest test.
 * ValidateConnectPoint asks ConnectPointManager for the product's tester, and TestConnectPoint
 * runs that tester on a task bounded by the wait time and measures it. A success clears the stored
 * error, marks the point valid and widens the fastest and slowest times. A failure marks the point
 * invalid, keeps the exception in ValidationError and rethrows it. The manager's tester thread
 * reads these results through the getters when it chooses a preferred point.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Meltavex.Common.Configuration;
using Meltavex.Common.Remoting;

namespace Meltavex.Common.Remoting
{
    internal class ConnectPointSample : ConnectPoint
    {
        /// <summary>
        /// Selects which tester ValidateConnectPoint fetches from ConnectPointManager.
        /// </summary>
        public readonly string ProductName;

        private Exception _ValidationError = null;
        private bool _IsConnectPointValid = false;
        /// <summary>
        /// Null until the first validation, which is how ValidateConnectPoint picks out an initial
        /// test to log.
        /// </summary>
        private DateTime? _LastAttemptTime = null;
        private TimeSpan? _MinimumTime = null;
        private TimeSpan? _MaximumTime = null;
        /// <summary>
        /// Holds the wait time passed to the last validation, not a measured duration.
        /// </summary>
        private TimeSpan? _LastTestLength = null;
        public ConnectPointSample(string address, int port, string product)
            : base(address, port)
        {
            ProductName = product;
        }

        public ConnectPointSample(ConnectPoint point, string product)
            : this(point.Address, point.Port, product)
        {
        }
        public Exception ValidationError
        {
            get { return _ValidationError; }
        }
        public bool IsConnectPointValid
        {
            get { return this._IsConnectPointValid; }
        }
        public DateTime? LastAttemptTime
        {
            get { return this._LastAttemptTime; }
        }
        public TimeSpan? MinimumTime
        {
            get { return this._MinimumTime; }
        }
        public TimeSpan? MaximumTime
        {
            get { return this._MaximumTime; }
        }
        public TimeSpan? LastTestLength
        {
            get { return this._LastTestLength; }
        }

        public TimeSpan ValidateConnectPoint(TimeSpan waitTime)
        {
            bool firstAttempt = true;
            this._LastTestLength = waitTime;
            if (!this._LastAttemptTime.HasValue)
            {
                Trace.WriteLine(string.Format("Performing an initial test {0}:{1} with a time out of {2}ms.", this.Address, this.Port, waitTime.TotalMilliseconds));
            }
            // Set before testing, so a failed attempt still updates it.
            this._LastAttemptTime = DateTime.UtcNow;
            TimeSpan testLength = default(TimeSpan);
            try
            {
                // Looked up on every call, so a tester set later for this product applies to the
                // next validation.
                IConnectPointTester tester = ConnectPointManager.GetProductConnectPointTester(this.ProductName);
                testLength = TestConnectPoint(this, waitTime, tester);
                // Only successes reach here: tests of 40 ms, then 25 ms, then 60 ms leave the
                // minimum at 25 ms and the maximum at 60 ms.
                if (!this._MinimumTime.HasValue || this._MinimumTime.Value > testLength)
                {
                    this._MinimumTime = testLength;
                }
                if (!this._MaximumTime.HasValue || testLength > this._MaximumTime.Value)
                {
                    this._MaximumTime = testLength;
                }

                this._ValidationError = null;
                this._IsConnectPointValid = true;
            }
            catch (Exception ce)
            {
                // Read before the flag is cleared below, so this notice appears only when a point
                // changes from valid to invalid.
                if (_IsConnectPointValid)
                {
                    Trace.WriteLine(string.Format("NOTICE: This Connection {1}:{2} was previously valid but is now throwing an exception. If the server the process was talking to has stopped then this is expected. The timeout used for the test was {0}ms", waitTime.TotalMilliseconds, this.Address, this.Port));
                }
                if (firstAttempt) // this completely spams our logs
                {
                    Trace.WriteLine(string.Format("A test of {0}:{1} failed with the following error: {2}.", this.Address, this.Port, ce.Message));
                }
                // The same exception object is tagged with the failing point, stored in
                // ValidationError and rethrown; the manager's tester loop catches it and moves on
                // to the next point.
                ce.Data["Address"] = this.Address;
                ce.Data["Port"] = this.Port;
                this._IsConnectPointValid = false;
                this._ValidationError = ce;
                throw;
            }
            return testLength;
            
        }

        private static TimeSpan TestConnectPoint(ConnectPointSample point, TimeSpan waitTime, IConnectPointTester tester)
        {
            if (tester == null)
            {
                throw new NullReferenceException("The tester for testing a connection cannot be null");
            }
            Trace.WriteLine(string.Format("Test of {0}:{1} starting...", point.Address, point.Port));
            Stopwatch timer = new Stopwatch();
            timer.Start();
            // The tester runs on a task so the caller can stop waiting after waitTime; the task
            // itself keeps running after that.
            var task = Task.Factory.StartNew(() => tester.Test(point));
            // Returns false on timeout; if the tester throws within the wait, Wait throws an
            // AggregateException here instead.
            bool timelyResult = task.Wait(waitTime);
            timer.Stop();
            Exception firstException = null;
            task.ContinueWith(
                t =>
                {
                    AggregateException aggregateEx = t.Exception;
                    if (aggregateEx != null)
                    {
                        foreach (var ex in aggregateEx.InnerExceptions)
                        {
                            if (firstException == null)
                            {
                                firstException = ex;
                            }
                            Trace.WriteLine(string.Format("Connection error: {0}", ex));
                        }
                    }
                }, TaskContinuationOptions.OnlyOnFaulted
                );
            if (!timelyResult)
            {
                // Carries the timeout under the Data key "Timeout", for example 60 seconds with
                // the default setting.
                throw new TimeoutException { Data = { { "Timeout", waitTime } } };
            }
            if (firstException != null)
            {
                throw new Exception("Connect Point Test Exception.", firstException);
            }
            Trace.WriteLine(string.Format("Test of {0}:{1} completed successfully...", point.Address, point.Port));
            // Elapsed covers task scheduling as well as the test itself, measured up to the moment
            // Wait returned.
            return timer.Elapsed;
        }
    }
}
