/*
 * A connect point tagged with a product name that records the outcome of its own tests. Test looks
 * up the product's tester through ConnectPointManager, runs it through TestConnection with a
 * timeout, and updates validity, the last exception and the best and worst connect times.
 * ProductConnectionManagerBase reads IsValid and LastException to decide what to report. State
 * lives in plain fields with no locking and changes on each call to Test.
 */
namespace Meltavex.Common.Remoting
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using Meltavex.Common.Configuration;
    using Meltavex.Remote.Client;

    internal class ManagedConnectPoint : ConnectPoint
    {
        /// <summary>
        /// Product name used to look up the tester; it is fixed at construction.
        /// </summary>
        public readonly string Product;

        public ManagedConnectPoint(string address, int port, string product) : base(address, port)
        {
            this.Product = product;
        }

        public ManagedConnectPoint(ConnectPoint point, string product)
            : this(point.Address, point.Port, product)
        {
        }

        private Exception _lastException;

        public Exception LastException
        {
            get { return _lastException; }
        }

        private bool _isValid;

        public bool IsValid
        {
            get { return _isValid; }
        }

        private DateTime? _lastTestUTC;

        public DateTime? LastTestUTC
        {
            get { return _lastTestUTC; }
        }

        private TimeSpan? _bestConnectTime;

        public TimeSpan? BestConnectTime
        {
            get { return _bestConnectTime; }
        }

        private TimeSpan? _worstConnectTime;

        public TimeSpan? WorstConnectTime
        {
            get { return _worstConnectTime; }
        }

        private TimeSpan? _lastTimeout;

        public TimeSpan? LastTimeout
        {
            get { return _lastTimeout; }
        }

        /// <summary>
        /// Returns the measured connect time on success. On failure it stores the exception, clears
        /// IsValid and rethrows.
        /// </summary>
        public TimeSpan Test(TimeSpan timeout)
        {
            bool verboseExceptions = true; // this is just for testing

            _lastTimeout = timeout;

            if (_lastTestUTC == null)
            {
                Trace.WriteLine(string.Format("Performing an initial test {0}:{1} with a time out of {2}ms.", Address, Port, timeout.TotalMilliseconds));
            }
            
            // Stamped before the test runs, so a failed test also counts as tested and later calls
            // skip the initial-test trace.
            _lastTestUTC = DateTime.UtcNow;

            TimeSpan result;

            IConnectPointTester tester = null;

            try
            {
                tester = ConnectPointManager.GetProductConnectPointTester(Product);

                // test the connection

                if (tester == null)
                {
                    Trace.WriteLine("No tester exists for " + Product);
                    // A missing tester is treated as a failed test: it goes through the catch
                    // below and leaves the point invalid.
                    throw new Exception("No tester exits at the moment for " + Product);
                }

                result = TestConnection(this, timeout, tester);

                // Best and worst track extremes over successful tests only; for example, results
                // of 120, 80 and 200 ms give 80 and 200.
                if ((_bestConnectTime == null) || _bestConnectTime > result)
                {
                    _bestConnectTime = result;
                }

                if ((_worstConnectTime == null) || _worstConnectTime < result)
                {
                    _worstConnectTime = result;
                }

                _lastException = null;
                _isValid = true;
            }
            catch (Exception ex)
            {
                // The notice is traced only on a change from valid to invalid.
                if (_isValid)
                {
                    Trace.WriteLine(string.Format("NOTICE: This Connection {1}:{2} was previously valid but is now throwing an exception. If the server the process was talking to has stopped then this is expected. The timeout used for the test was {0}ms", timeout.TotalMilliseconds, Address, Port));
                }

                if (verboseExceptions == true)
                {
                    Trace.WriteLine(string.Format("A test of {0}:{1} failed with the following error: {2}.", Address, Port, ex.Message));
                }
                
                // Annotating the caught exception itself means the rethrown object and
                // LastException both carry the address, the port and the tester's type name.
                ex.Data["Address"] = Address;
                ex.Data["Port"] = Port;

                if (tester != null)
                {
                    ex.Data["Tester"] = tester.GetType().Name;
                }

                _isValid = false;
                _lastException = ex;

                throw;
            }

            return result;
        }

        /// <summary>
        /// Runs the tester on a thread-pool task and times the wait with a Stopwatch, so the
        /// returned time includes scheduling as well as the test itself.
        /// </summary>
        private static TimeSpan TestConnection(ManagedConnectPoint point, TimeSpan timeout, IConnectPointTester tester)
        {
            if (tester == null) throw new NullReferenceException("The tester for testing a connection cannot be null");

            Trace.WriteLine(string.Format("Test of {0}:{1} starting...", point.Address, point.Port));
            Stopwatch sw = new Stopwatch();
            sw.Start();
            Task testTask = Task.Factory.StartNew(() =>
            {
                tester.Test(point);
            });

            // If the tester throws within the timeout, Wait rethrows the error wrapped in an
            // AggregateException, which reaches the catch in Test. If the timeout passes first,
            // Wait returns false and the task keeps running.
            bool success = testTask.Wait(timeout);
            sw.Stop();

            Exception firstException = null;

            // Traces each inner exception of a faulted task.
            testTask.ContinueWith(t =>
            {
                AggregateException err = t.Exception;

                if (err != null)
                {
                    foreach (Exception ex in err.InnerExceptions)
                    {
                        if (firstException != null)
                            firstException = ex;

                        Trace.WriteLine(string.Format("Connection error: {0}", ex));
                    }
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            if (!success)
            {
                // A timeout is reported as a TimeoutException with the limit in Data["Timeout"].
                TimeoutException ex = new TimeoutException();
                ex.Data["Timeout"] = timeout;
                throw ex;
            }

            if (firstException != null)
            {
                throw new Exception("Connect Point Test Exception.", firstException);
            }

            Trace.WriteLine(string.Format("Test of {0}:{1} completed successfully...", point.Address, point.Port));

            return sw.Elapsed;
        }
    }
}
