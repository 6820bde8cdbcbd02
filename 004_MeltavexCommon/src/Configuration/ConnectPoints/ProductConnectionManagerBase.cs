/*
 * Holds one product's connect points and preferred point, and runs a background thread that tests
 * the points in order and promotes the first one that passes. Subclasses supply the starting
 * points through SetDefaultConnectPoints, which Initialize calls before starting the thread;
 * SetProductPoints swaps the list later and can clear the preferred point. Two manual-reset events
 * link callers and the thread: _update wakes the thread or interrupts a pass, and _pointsTested
 * releases callers of GetPreferredPoint and TryGetPreferredPoint once a pass finishes. Testing
 * stays idle until the first StartTestingPoints call, which either preferred-point getter makes.
 */
namespace Meltavex.Common.Configuration.ConnectPoints
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using Meltavex.Common.Remoting;
    using Meltavex.Remote.Client;

    // ProductConnectionManagers are used to manage ConnectPoints for any given product that is using the ConnectPointManager.
    // ProductServices or ProductPublications should not need to have direct access to a ProductConnectionManager.
    // Further, only the ConnectPointManager needs to touch a ProductConnectionManager.
    // Not even Services of the ConnectPointManager should go directly to a ProductConnectionManager.
    internal abstract class ProductConnectionManagerBase : IProductConnectionManager 
    {
        /// <summary>
        /// Signals the tester thread that points changed or testing was enabled. Being
        /// manual-reset, it stays set until the thread resets it at the top of its loop, which lets
        /// a mid-pass check see it without consuming it.
        /// </summary>
        private readonly ManualResetEvent _update = new ManualResetEvent(false);
        /// <summary>
        /// The tester sets this after a pass that was not interrupted, whether or not any point
        /// passed. It is reset when new points drop the preferred point, so getters block until the
        /// new list has been tested.
        /// </summary>
        private readonly ManualResetEvent _pointsTested = new ManualResetEvent(false);

        /// <summary>
        /// Per-point test timeout, read from settings. Getters wait up to this value times the
        /// number of points; for example, 3 points at 2 s gives 6000 ms.
        /// </summary>
        private TimeSpan _currentConnectionWaitTime;
        /// <summary>
        /// Stays false until StartTestingPoints; the thread skips its passes while it is false.
        /// </summary>
        private bool _shouldTestPoints;

        private readonly object _pointsLocker = new object();
        private readonly object _preferredPointLocker = new object();

        private ManagedConnectPoint[] _points = new ManagedConnectPoint[0];
        private ManagedConnectPoint _preferredPoint;

        protected abstract void SetDefaultConnectPoints();

        protected bool ShouldTestPoints 
        {
            get
            {
                return this._shouldTestPoints;
            }

            set
            {
                this._shouldTestPoints = value;
            }        
        }

        protected string ProductName { get; private set; }
        /// <summary>
        /// Checked only by SetProductPoints. When true, later point changes are ignored, including
        /// a null request to reload defaults.
        /// </summary>
        protected bool Readonly { get; set; }

        protected ManagedConnectPoint PreferredPoint 
        {
            get
            {
                lock (this._preferredPointLocker)
                {
                    return this._preferredPoint;
                }
            }

            set
            {
                lock (this._preferredPointLocker)
                {
                    this._preferredPoint = value;
                }
            }
        }

        /// <summary>
        /// Replaces the array reference under the lock; readers that skip the lock see either the
        /// old array or the new one, never a mix.
        /// </summary>
        protected void SetPoints(ManagedConnectPoint[] points)
        {
            lock (this._pointsLocker)
            {
                this._points = points;
            }
        }


        /// <summary>
        /// Stores the point even when it is null or untested, but writes it to ConnectPointSettings
        /// only when it passed its last test, so the saved last-used point is one that actually
        /// connected. Taking the lock here and again in the PreferredPoint setter works because
        /// Monitor locks are re-entrant.
        /// </summary>
        protected void SetPreferredPoint(ManagedConnectPoint point)
        {
            lock (this._preferredPointLocker)
            {
                this.PreferredPoint = point;
            }

            if (point != null && point.IsValid == true)
            {
                ConnectPointSettings.SetConnectPoint(this.ProductName, point);
            }
        }

        // Load in the points and start testing them.
        internal ProductConnectionManagerBase(string productName)        
        {
            this.ProductName = productName;

            // Read once here, so a later change to the setting does not affect this manager.
            this._currentConnectionWaitTime = ConnectPointSettings.GetMaxWaitTime(productName);
        }

        // All we need to do is start things up...
        void IProductConnectionManager.Initialize()
        {
            //load app.config(connect point at level 1,2) and 
            //load any point from which it had successfuly made a connection before.

            this.SetDefaultConnectPoints();

            // Discover the first point that successfully connects...This should be faster than running ALL the tests.
            new Thread(this.DiscoverPreferredPoint) { Name = String.Format("{0} connection tester", this.ProductName), IsBackground = true }.Start();

            // Wakes the thread once after start; the thread ignores this until testing is enabled,
            // and after that it idles until the next signal or the retry timeout.
            this._update.Set();
        }

        // Allows us to change the connect points after initialization
        void IProductConnectionManager.SetProductPoints(ConnectPoint[] points)
        {
            // A read-only manager keeps its initial points, and the caller gets no sign that the
            // change was dropped.
            if (this.Readonly)
                return;

            // Null means returning to the subclass defaults: the preferred point chosen there
            // replaces the current one, and _pointsTested is left as it was.
            if (points == null)
            {
                this.SetDefaultConnectPoints();
                this._update.Set();
                return;
            }

            Trace.WriteLineIf(points != null, string.Format("{1} new connection points have been received for {0}", this.ProductName, points.Length));

            // Read without the lock as a quick pre-check. The comparison is order-sensitive, so
            // the same points in a new order count as a change.
            var originalPoints = this._points;

            // Check to see if anything needs changing before continuing.
            if (PointsAreEquivilent(originalPoints, points))
                return;

            lock (this._pointsLocker)
            {
                // Existing ManagedConnectPoint instances are kept as they are, so their test
                // history is preserved; plain ConnectPoints are wrapped with this product's name.
                ManagedConnectPoint[] localPoints = Array.ConvertAll(points, (point) =>
                {
                    return point is ManagedConnectPoint ? point as ManagedConnectPoint : new ManagedConnectPoint(point, this.ProductName);
                });

                var currentPreferredPoint = this.PreferredPoint;
                // The preferred point survives when the new list still has an entry with the same
                // address and port, even if that entry is a different object.
                bool pointsContainPreferred = currentPreferredPoint != null && Array.Exists(localPoints, (point) =>
                    {
                        return point.Address.Equals(currentPreferredPoint.Address) && point.Port.Equals(currentPreferredPoint.Port);
                    });

                // if we are to change the preferred point because it is no longer being pointed at.
                if (!pointsContainPreferred)
                {
                    this._pointsTested.Reset(); // Wait until we test new points to return from GetPreferedPoint call.
                    this.PreferredPoint = null; // Wait for new discovery by the tester thread.
                }

                this._points = localPoints;

            }

            Trace.WriteLineIf(points != null, string.Format("The new connection points for {0} have been applied.", this.ProductName));

            // Wakes the tester, or interrupts a pass already running so that it restarts on the
            // new array.
            this._update.Set();
        }

        // Get the current points
        ManagedConnectPoint[] IProductConnectionManager.Points 
        {
            get
            {
                lock (this._pointsLocker)
                {
                    return this._points;
                }
            }
        }

        ManagedConnectPoint IProductConnectionManager.GetPreferredPoint()
        {
            // The first call enables testing, so it can block until the tester finishes its first
            // pass.
            this.StartTestingPoints();

            if (this._points == null || this._points.Length == 0) throw new InvalidOperationException(string.Format("There are no connections defined for the '{0}' product.", this.ProductName));
            // The wait scales with the number of points because a pass may spend the full timeout
            // on each one. The thread sets the event even when every test fails, so getting past
            // the wait does not mean a point is valid.
            if (!this._pointsTested.WaitOne(this._points.Length * (int)this._currentConnectionWaitTime.TotalMilliseconds, false)) throw new ApplicationException(string.Format("Unable to obtain a preferred '{0}' connection within a reasonable amount of time.", this.ProductName));

            lock (this._preferredPointLocker)
            {

                if (this.PreferredPoint == null)
                    throw new ArgumentException(string.Format("There are connections defined for the '{0}' product, but none of them are valid.", this.ProductName));

                // An invalid preferred point rethrows the exception from its last failed test,
                // which carries Address, Port and Tester in Data. A point that was set but never
                // tested, such as a default chosen before any pass, has no exception and falls to
                // the next check.
                if (!this.PreferredPoint.IsValid && this.PreferredPoint.LastException != null)
                    throw this.PreferredPoint.LastException;

                if (!this.PreferredPoint.IsValid && this.PreferredPoint.LastException == null)
                    throw new ArgumentException(string.Format("No further error information is available, but the connection for {0} ({1}:{2}) is not valid", this.ProductName, this.PreferredPoint.Address, this.PreferredPoint.Port));

                return this.PreferredPoint;
            }

        }

        /// <summary>
        /// Returns false instead of throwing. Once the wait succeeds, the out value is the
        /// preferred point even when it is null or invalid, and the result is true only when that
        /// point passed its last test. With no points, the wait is zero milliseconds.
        /// </summary>
        bool IProductConnectionManager.TryGetPreferredPoint(out ManagedConnectPoint point)
        {
            this.StartTestingPoints();

            if (!this._pointsTested.WaitOne(this._points.Length * (int)this._currentConnectionWaitTime.TotalMilliseconds, false))
            {
                point = null;
                return false;
            }

            lock (this._preferredPointLocker)
            {
                point = this.PreferredPoint;
                return this.PreferredPoint != null && this.PreferredPoint.IsValid;
            }
        }

        void IProductConnectionManager.StartTestingPoints()
        {
            this.StartTestingPoints();
        }
        
        private void StartTestingPoints()
        {
            // Only the first call signals the thread; later calls return at once.
            if (this._shouldTestPoints) return;
            
            this._shouldTestPoints = true;
            this._update.Set();
        }

        /// <summary>
        /// Compares by position: the arrays are equivalent only when they have the same length and
        /// each pair matches on Address and Port. For example, [a:1, b:2] against [b:2, a:1] is not
        /// equivalent. Address uses string equality, so the comparison is case-sensitive.
        /// </summary>
        internal static bool PointsAreEquivilent(ConnectPoint[] originalPoints, ConnectPoint[] updatedPoints)
        {
            if (originalPoints == null && updatedPoints != null)
            {
                return false;
            }

            if (originalPoints != null && updatedPoints == null)
            {
                return false;
            }


            if (originalPoints.Length != updatedPoints.Length)
            {
                return false;
            }

            for (int i = 0; i < originalPoints.Length; i++)
            {
                if (originalPoints[i].Address != updatedPoints[i].Address)
                {
                    return false;
                }
                if (originalPoints[i].Port != updatedPoints[i].Port)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Runs on a background thread for the life of the process. Each round waits for a signal
        /// or the retry delay, then tests the points in list order and stops at the first one that
        /// passes, which becomes the preferred point.
        /// </summary>
        private void DiscoverPreferredPoint()
        {
            TimeSpan waitTimeBeforeRetry = TimeSpan.FromMinutes(5);
            int conseciveFailures = 0;

            while (true)
            {
                // When the wait times out with no signal, the current list is tested again, so
                // points are rechecked periodically even without changes.
                this._update.WaitOne(waitTimeBeforeRetry, false);
                this._update.Reset();

                if (this.ShouldTestPoints == false)
                    continue;

                // A global switch on ConnectPointManager pauses testing for all products without
                // touching this manager's state.
                if (ConnectPointManager.TestingConnectPotints == false)
                    continue;

                // Assigned out into a local variable to ensure values are not changed in the middle of the iteration.
                var localPoints = this._points;
                if (null == localPoints) continue;

                bool updatedPoints = false;
                foreach (ManagedConnectPoint point in localPoints)
                {
                    // if new points have been downloaded then we need to start testing again.
                    if (this._update.WaitOne(0, false))
                    {
                        // WaitOne(0) does not reset the event, so on the next loop turn the wait
                        // returns at once and a fresh pass starts over the new array.
                        updatedPoints = true;
                        break;
                    }

                    try
                    {
                        point.Test(this._currentConnectionWaitTime);

                        // Only a passing point reaches here; the break after the try ends the
                        // pass, so later points are not tested.
                        this.SetPreferredPoint(point);
                        waitTimeBeforeRetry = TimeSpan.FromMinutes(5);
                    }
                    catch (Exception ex)
                    {
                        // Counts every failure this thread sees. The delay set by the last failure
                        // in a pass decides when the next pass starts: counts 1 to 9 give 20 s, 10
                        // and 11 give one minute, and beyond that five minutes. For example, a
                        // first pass where two points fail and the third passes counts two
                        // failures, then the success sets the delay back to five minutes.
                        conseciveFailures++;

                        if (conseciveFailures <= 9)
                        {
                            waitTimeBeforeRetry = TimeSpan.FromSeconds(20);
                        }
                        else if (conseciveFailures > 9 && conseciveFailures <= 11)
                        {
                            waitTimeBeforeRetry = TimeSpan.FromMinutes(1);
                        }
                        else
                        {
                            waitTimeBeforeRetry = TimeSpan.FromMinutes(5);
                        }

                        Trace.WriteLine(string.Format("Test of {0} connect point ({1}) failed. Will retry in {2} seconds. {3}", this.ProductName, point, waitTimeBeforeRetry.TotalSeconds, ex.Message));
                        continue;
                    }

                    break;
                }

                // An interrupted pass leaves _pointsTested alone, so waiting getters keep waiting
                // for a full pass over the new points.
                if (!updatedPoints)
                {
                    this._pointsTested.Set();
                }
            }
        }
    }
}
