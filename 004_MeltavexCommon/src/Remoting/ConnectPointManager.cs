using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Meltavex.Common.Configuration;
using TypeConverter = System.ComponentModel.TypeConverter;
using TypeConverterAttribute = System.ComponentModel.TypeConverterAttribute;

namespace Meltavex.Common.Remoting
{
    /// <summary>
    /// Manages connect points for anything that needs network connections.
    /// </summary>
    public static class ConnectPointManager
    {
        [Obsolete]
        public static readonly TimeSpan MaxConnectionWaitTime = TimeSpan.FromSeconds(60);
        [Obsolete]
        public static readonly TimeSpan MinConnectionWaitTime = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan DefaultMaxConnectionWaitTime = TimeSpan.FromSeconds(60);

        internal static readonly string TELBEVEXProductName = "TELBEVEX";

        private static ConnectPointConfigurationProcessor ProductConnectPointMap = new ConnectPointConfigurationProcessor();
        private static Dictionary<string, ProductConnectPoints> ProductConnectPointsMap = new Dictionary<string, ProductConnectPoints>();

        private static string _CurrentProduct = null; // This is used to get the product name for product connect point selection
        private static string _ProductToEscalateTo = null; // This is used for auto escalation of products.

        private static readonly Dictionary<string, IConnectPointTester> ProductConnectPointTesters = new Dictionary<string, IConnectPointTester>();
        private static readonly object ProductConnectPointTestersLock = new object();
        private static bool _ForceTestConnectPoints = true;
        public static bool AutoEscalateOnError = false;
        static ConnectPointManager()
        {
            // Every product in ProductNames plus TELBEVEX gets an entry up front, so each one's tester
            // thread starts when the type is first touched. Object Store and Database get no
            // tester here, so GetProductConnectPointTester returns a fresh
            // DefaultConnectPointTester for them on every call unless one is set later.
            List<string> products = new List<string>(ProductNames.All());
            products.Add(TELBEVEXProductName);
            foreach (string productName in products)
            {
                ProductConnectPointsMap.Add(productName, new ProductConnectPoints(productName));
                if (productName != "Object Store" && productName != "Database")
                {
                    ProductConnectPointTesters[productName] = new Common.Configuration.DefaultConnectPointTester();
                }
            }
            // The handler is subscribed before the processor is registered, so configuration
            // applied during registration already reaches the per-product entries.
            ProductConnectPointMap.ProductConnectPointsChanged += ProductConnectPointMapProductConnectPointsChanged;
            ConfigurationManager.Add(ProductConnectPointMap);
        }

        /// <summary>
        /// Gets the name of the current product that the connect points for will be selected from.
        /// </summary>
        private static string CurrentProduct
        {
            get
            {
                if (_CurrentProduct == null)
                {
                    // On a "Server" package the product is swapped: Site Management selects TELBEVEX,
                    // and any other product selects Site Management. Without a license, or with a
                    // different package, the product from settings is used as is.
                    string product = string.Equals(Settings.ProductName, "Site Management", StringComparison.InvariantCultureIgnoreCase) ? TELBEVEXProductName : "Site Management";
                    // The result is cached on first read, so later changes to Settings.ProductName
                    // or the license are not seen.
                    _CurrentProduct = License.Exists && string.Equals(License.Current.Package, "Server", StringComparison.InvariantCultureIgnoreCase) ? product : Settings.ProductName;
                }
                return _CurrentProduct;
            }
        }

        /// <summary>
        /// Gets the name of the product whose connect points are selected by default.
        /// </summary>
        public static string GetProductName()
        {
            return CurrentProduct;
        }

        internal static string ProductToEscalateTo
        {
            get
            {
                if (_ProductToEscalateTo == null)
                {
                    // TELBEVEX and Site Management escalate to TELBEVEX; every other product escalates to
                    // Site Management. The value is cached after the first read.
                    if (string.Equals(CurrentProduct, TELBEVEXProductName, StringComparison.InvariantCultureIgnoreCase) ||
                        string.Equals(CurrentProduct, "Site Management", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _ProductToEscalateTo = TELBEVEXProductName;
                    }
                    else
                    {
                        _ProductToEscalateTo = "Site Management";
                    }
                }
                return _ProductToEscalateTo;
            }
        }

        /// <summary>
        /// Handles a newly updated list of connect points for a product.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private static void ProductConnectPointMapProductConnectPointsChanged(object sender, ProductConnectPointConfigurationEventArgs e)
        {
            // A missing key and a null entry are both replaced, so SetConnectPoints always has an
            // instance to work on.
            if (!ProductConnectPointsMap.ContainsKey(e.ProductName) || ProductConnectPointsMap[e.ProductName] == null)
            {
                ProductConnectPointsMap[e.ProductName] = new ProductConnectPoints(e.ProductName);
            }
            ProductConnectPointsMap[e.ProductName].SetConnectPoints(e.Points);
        }

        public static bool TestingConnectPotints
        {
            get { return _ForceTestConnectPoints; }
        }
        /// <summary>
        /// Starts anything needed to start testing the connect points.
        /// </summary>
        public static void Start()
        {
            
        }

        /// <summary>
        /// Starts anything needed to start testing the connect points for the given products.
        /// </summary>
        /// <param name="productNames">The product names.</param>
        public static void Start(params string[] productNames)
        {
            // The map is a plain Dictionary with no lock. The lazy inserts here and in the getters
            // below rely on callers not adding products from several threads at once.
            foreach (string productName in productNames)
            {
                if (!ProductConnectPointsMap.ContainsKey(productName))
                {
                    ProductConnectPointsMap[productName] = new ProductConnectPoints(productName);
                }
                ProductConnectPointsMap[productName].Start();
            }
        }

        /// <summary>
        /// Sets the connection tester for the given product.
        /// </summary>
        /// <param name="productName">The product name.</param>
        /// <param name="tester">The tester.</param>
        /// <exception cref="System.NullReferenceException">
        /// The product name cannot be null
        /// or
        /// The connection point tester cannot be null.
        /// </exception>
        public static void SetProductConnectionTester(string productName, IConnectPointTester tester)
        {
            if (string.IsNullOrWhiteSpace(productName))
            {
                throw new NullReferenceException("The product name cannot be null.");
            }
            if (tester == null)
            {
                throw new NullReferenceException("The connection point tester cannot be null.");
            }
            lock (ProductConnectPointTestersLock)
            {
                ProductConnectPointTesters[productName] = tester;
            }
        }

        /// <summary>
        /// Gets the connect point tester for a given product name.
        /// </summary>
        /// <param name="productName">The product name for the tester required.</param>
        /// <returns>The appropriate tester.</returns>
        /// <remarks>If no tester has been defined for that product, then the default tester is returned.</remarks>
        public static IConnectPointTester GetProductConnectPointTester(string productName)
        {
            lock (ProductConnectPointTestersLock)
            {
                // An unknown product gets a new default tester on each call; it is not stored.
                return ProductConnectPointTesters.ContainsKey(productName) ? ProductConnectPointTesters[productName] : new DefaultConnectPointTester();
            }
        }

        /// <summary>
        /// Checks to see if there are any connect points defined for this product.
        /// </summary>
        /// <returns>True if points have been defined, false if not.</returns>
        public static bool ContainsConnectPoints()
        {
            return ContainsConnectPoints(CurrentProduct);
        }

        /// <summary>
        /// Checks to see if there are any connect points defined for a given product.
        /// </summary>
        /// <param name="productName">Product name.</param>
        /// <returns>True if points have been defined, false if not.</returns>
        public static bool ContainsConnectPoints(string productName)
        {
            ConnectPoint[] points = GetConnectPoints(productName);
            return points != null && points.Length > 0;
        }

        /// <summary>
        /// Gets the preferred connect point for this product.
        /// </summary>
        /// <returns>Preferred connect point(s).</returns>
        public static ConnectPoint GetPreferredConnectPoint()
        {
            ConnectPoint cp;
            // With escalation on, the Try path is attempted first and may return a point for
            // ProductToEscalateTo. If that fails, the throwing path for the current product runs,
            // which can wait a second full timeout.
            if (AutoEscalateOnError && TryGetPreferredConnectPoint(out cp))
            {
                return cp;
            }

            return GetPreferredConnectPoint(CurrentProduct);
        }

        /// <summary>
        /// Gets the preferred connect point for a given product.
        /// </summary>
        /// <returns>The preferred connect point for that product.</returns>
        public static ConnectPoint GetPreferredConnectPoint(string productName)
        {
            if (!ProductConnectPointsMap.ContainsKey(productName))
            {
                ProductConnectPointsMap[productName] = new ProductConnectPoints(productName);
            }
            return ProductConnectPointsMap[productName].GetPreferredConnectPoint();
        }

        /// <summary>
        /// Tries to get the preferred connect point.
        /// </summary>
        /// <param name="connectPoint">The connect point.</param>
        /// <returns>True if a preferred connect point could be found.</returns>
        public static bool TryGetPreferredConnectPoint(out ConnectPoint connectPoint)
        {
            bool result = TryGetPreferredConnectPoint(CurrentProduct, out connectPoint);
            if (!result && AutoEscalateOnError)
            {
                result = TryGetPreferredConnectPoint(ProductToEscalateTo, out connectPoint);
            }
            return result;
        }

        /// <summary>
        /// Tries to get the preferred connect point for this product.
        /// </summary>
        /// <param name="connectPoint">The connect point.</param>
        /// <returns>True if a preferred connect point could be found.</returns>
        public static bool TryGetPreferredConnectPoint(string productName, out ConnectPoint connectPoint)
        {
            if (!ProductConnectPointsMap.ContainsKey(productName))
            {
                ProductConnectPointsMap[productName] = new ProductConnectPoints(productName);
            }

            ConnectPointSample cp = null;
            bool result = ProductConnectPointsMap[productName].TryGetPreferredConnectPoint(out cp);
            connectPoint = cp;
            return result;
        }

        /// <summary>
        /// Gets the connect points for this product.
        /// </summary>
        /// <returns>The connect points for this product.</returns>
        public static ConnectPoint[] GetConnectPoints()
        {
            return GetConnectPoints(CurrentProduct);
        }

        /// <summary>
        /// Gets the connect points for a given product name.
        /// </summary>
        /// <param name="productName">The product name.</param>
        /// <returns>Connect points.</returns>
        public static ConnectPoint[] GetConnectPoints(string productName)
        {
            if (!ProductConnectPointsMap.ContainsKey(productName))
            {
                ProductConnectPointsMap[productName] = new ProductConnectPoints(productName);
            }
            return ProductConnectPointsMap[productName].GetConnectPoints();
        }

        /// <summary>
        /// Converts settings string in registry or config files into ConnectPoint objects
        /// </summary>
        /// <param name="serializedPoints"></param>
        /// <returns></returns>
        public static ConnectPoint[] StringToConnectPoints(string serializedPoints)
        {
            const char PortSeparation = (char)12;
            const char ConnectPointSeparator = (char)14;

            // Null or empty input gives an empty array, not null.
            if (string.IsNullOrEmpty(serializedPoints))
                return new ConnectPoint[0];

            try
            {
                string[] connectPoints = serializedPoints.Split(new char[] { ConnectPointSeparator }, StringSplitOptions.RemoveEmptyEntries);
                ConnectPoint[] points = new ConnectPoint[connectPoints.Length];
                for (int i = 0; i < connectPoints.Length; ++i)
                {
                    // A segment without a port, or with a port that is not an integer, fails on
                    // parts[1] or int.Parse. The error is rethrown as ArgumentException with the
                    // cause as inner exception.
                    string[] parts = connectPoints[i].Split(new char[] { PortSeparation }, StringSplitOptions.RemoveEmptyEntries);
                    points[i] = new ConnectPoint(parts[0], int.Parse(parts[1]));
                }
                return points;
            }
            catch (Exception e)
            {
                throw new ArgumentException("Invalid ConnectPoint format", e);
            }
        }

        /// <summary>
        /// Converts ConnectPoint objects into a settings string for the registry or configruaiton files
        /// </summary>
        /// <param name="connectPoints"></param>
        /// <returns></returns>
        public static string ConnectPointsToString(ConnectPoint[] connectPoints)
        {
            // The separators must match StringToConnectPoints so output round-trips. An address
            // that contains char 12 or char 14 would split wrongly when read back.
            const char PortSeparation = (char)12;
            const char ConnectPointSeparator = (char)14;

            StringBuilder builder = new StringBuilder();
            // A null array throws NullReferenceException; an empty array gives an empty string.
            foreach (ConnectPoint point in connectPoints)
            {
                builder.Append(point.Address);
                builder.Append(PortSeparation);
                builder.Append(point.Port);
                builder.Append(ConnectPointSeparator);
            }
            return builder.ToString();
        }

        public static void FreezeConnectPoints()
        {
            // This is one-way: nothing shown sets the flag back, so tester threads stop testing
            // for the rest of the process.
            _ForceTestConnectPoints = false;
        }

        /// <summary>
        /// Tracks details about a connect point for a given product.
        /// </summary>
        private class ProductConnectPoints
        {
            /// <summary>
            /// Signals the tester thread to run a pass. It is manual-reset, and the thread resets
            /// it itself after waking.
            /// </summary>
            private readonly ManualResetEvent _ConnectPointChanged = new ManualResetEvent(false);
            /// <summary>
            /// Set after each testing pass. Readers block on it until a preferred point has been
            /// decided.
            /// </summary>
            private readonly ManualResetEvent _QuickTestingCompleted = new ManualResetEvent(false);
            private readonly string ProductName;
            private object _ConnectionTestsLock = new Object();
            private object _PreferredConnectPointLock = new object();
            private ConnectPointSample[] _ConnectPoints = new ConnectPointSample[0];
            private ConnectPointSample _PreferredConnectPoint = null;
            private Thread _ConnectionTestingThread = null;
            private bool _SingleConnectPoint = false;
            private TimeSpan _MaxWaitTime;
            private bool _Stopped = false;

            /// <summary>
            /// Despite the name, a true value means testing has been started. The tester thread
            /// skips its passes while this is false.
            /// </summary>
            private bool _Stopping
            {
                get { return _Stopped; }
                set { _Stopped = value; }
            }

            /// <summary>
            /// AssignSelfConnectPoint must run before the thread starts, so the first pass sees the
            /// seeded points. The thread is a background thread, so it never keeps the process
            /// alive.
            /// </summary>
            public ProductConnectPoints(string productName)
            {
                this.ProductName = productName;
                _MaxWaitTime = ConnectPointSettings.GetMaxWaitTime(productName);
                AssignSelfConnectPoint();
                this._ConnectionTestingThread = new Thread(HandleConnectPointChanges);
                this._ConnectionTestingThread.Name = string.Format("{0} connection tester", ProductName);
                this._ConnectionTestingThread.IsBackground = true;
                this._ConnectionTestingThread.Start();
                _ConnectPointChanged.Set();
            }

            /// <summary>
            /// Sets the connect points that a product should try listening on.
            /// </summary>
            /// <param name="points">The connect points for a product.</param>
            internal void SetConnectPoints(ConnectPoint[] points)
            {
                // Once the host machine has been pinned as the only point, configuration updates
                // are ignored.
                if (this._SingleConnectPoint)
                {
                    return;
                }
                // A null list, as sent by RevertToDefault, reseeds from local and saved settings
                // instead of clearing the points.
                if (points == null)
                {
                    AssignSelfConnectPoint();
                    _ConnectPointChanged.Set();
                    return;
                }
                Trace.WriteLineIf(points != null, string.Format("{1} new connection points have been received for {0}", this.ProductName, points.Length));
                //We only want one attempt to connect on at a time.
                lock (this._ConnectionTestsLock)
                {
                    ConnectPointSample[] newPoints = Array.ConvertAll(points, TranslateConnectPointSample);
                    lock (this._PreferredConnectPointLock)
                    {
                        // If the current preferred point is still in the new list, it is kept and
                        // readers are not blocked. Otherwise it is cleared and readers wait for
                        // the next pass.
                        if (!(this._PreferredConnectPoint != null && Array.Exists(newPoints, this.EqualsPreferredPoint)))
                        {
                            _QuickTestingCompleted.Reset();
                            this._PreferredConnectPoint = null;
                        }
                        this._ConnectPoints = newPoints;
                    }
                }
                
                Trace.WriteLineIf(points != null, string.Format("The new connection points for {0} have been applied.", this.ProductName));
                _ConnectPointChanged.Set();
            }

            /// <summary>
            /// Gets the most recently validated connect points.
            /// </summary>
            /// <returns>The most recently validated connect points.</returns>
            internal ConnectPointSample[] GetConnectPoints()
            {
                return _ConnectPoints;
            }

            internal ConnectPoint GetPreferredConnectPoint()
            {
                this.Start();
                if (_ConnectPoints == null || _ConnectPoints.Length == 0)
                {
                    throw new InvalidOperationException(string.Format("There are no connections defined for the '{0}' product.", this.ProductName));
                }
                // The wait budget is one timeout per point. For example, 3 points with a 60 s
                // timeout wait up to 180 s. This matches the worst case of testing every point in
                // one pass.
                if (!_QuickTestingCompleted.WaitOne(_ConnectPoints.Length * (int)_MaxWaitTime.TotalMilliseconds))
                {
                    throw new ApplicationException(string.Format("Unable to obtain a preferred '{0}' connection within a reasonable amount of time.", this.ProductName));
                }

                lock (_PreferredConnectPointLock)
                {
                    if (_PreferredConnectPoint == null)
                    {
                        throw new ArgumentException(string.Format("There are connections defined for the '{0}' product, but none of them are valid.", this.ProductName));
                    }

                    // Errors are checked in order: no point at all, then the stored validation
                    // error, then invalid with no error. Only a point that passed its last test is
                    // returned.
                    if (!_PreferredConnectPoint.IsConnectPointValid && _PreferredConnectPoint.ValidationError != null)
                    {
                        throw _PreferredConnectPoint.ValidationError;
                    }

                    if (!_PreferredConnectPoint.IsConnectPointValid && _PreferredConnectPoint.ValidationError == null)
                    {
                        throw new ArgumentException(string.Format("No further error information is available, but the connection for {0} ({1}:{2}) is not valid", this.ProductName, _PreferredConnectPoint.Address, _PreferredConnectPoint.Port));
                    }

                    return _PreferredConnectPoint;
                }
            }

            internal bool TryGetPreferredConnectPoint(out ConnectPointSample connectPoint)
            {
                this.Start();
                // Unlike GetPreferredConnectPoint, an empty list means a zero wait. This returns
                // false at once unless an earlier pass already set the event.
                if (!_QuickTestingCompleted.WaitOne(_ConnectPoints.Length * (int)_MaxWaitTime.TotalMilliseconds))
                {
                    connectPoint = null;
                    return false;
                }

                lock (_PreferredConnectPointLock)
                {
                    connectPoint = _PreferredConnectPoint;
                    return _PreferredConnectPoint != null && _PreferredConnectPoint.IsConnectPointValid;
                }
            }

            internal void Start()
            {
                // Only the first call wakes the thread; later calls return straight away.
                if (_Stopping)
                {
                    return;
                }

                _Stopping = true;
                _ConnectPointChanged.Set(); //In case we just addeda a connect point.
            }

            /// <summary>
            /// Sets a specific connect point as the connect point.
            /// </summary>
            /// <param name="connectPoint"></param>
            private void SetConnectPoint(ConnectPointSample connectPoint)
            {
                lock (_PreferredConnectPointLock)
                {
                    _PreferredConnectPoint = connectPoint;
                }
                // Only points that validated are written back to settings, so an untested seed
                // point is never saved.
                if (connectPoint != null && connectPoint.IsConnectPointValid)
                {
                    ConnectPointSettings.SetConnectPoint(this.ProductName, connectPoint);
                }
            }

            private void HandleConnectPointChanges()
            {
                while (true)
                {
                    // The five-minute timeout makes the loop retest periodically even with no
                    // changes, so a lost server is noticed and the preferred point refreshed.
                    _ConnectPointChanged.WaitOne(TimeSpan.FromMinutes(5)); //we just shouldn't give this up... we're persistently trying to talk to the server.
                    // Reset straight after waking, so a change that arrives during the pass sets
                    // the event again. That set breaks the foreach below.
                    _ConnectPointChanged.Reset();
                    if (!_Stopping)//ShouldTestConnections
                    {
                        continue;
                    }
                    if (!ConnectPointManager.TestingConnectPotints)
                    {
                        continue;
                    }

                    // Points are tried in list order, and the first one that validates becomes
                    // preferred. A failure leaves the previous preferred point unchanged.
                    foreach (ConnectPointSample cPoint in this._ConnectPoints)
                    {
                        if (_ConnectPointChanged.WaitOne(0))
                        {
                            break;
                        }
                        ConnectPointSample attemptConnectPoint = cPoint;
                        try
                        {
                            TimeSpan testLength = attemptConnectPoint.ValidateConnectPoint(_MaxWaitTime);
                            SetConnectPoint(attemptConnectPoint);
                            ConnectionCompleted(testLength);
                        }
                        catch( Exception e )
                        {
                            Trace.WriteLine(string.Format("Test of {0} connect point ({1}) failed. {2}", this.ProductName, attemptConnectPoint, e.Message));
                            continue;
                        }
                        break;
                    }

                    // Set even when every point failed, so waiting readers are released and see no
                    // valid point instead of timing out.
                    this._QuickTestingCompleted.Set(); //If a connection validation catastrophically failed and somehow left this unset, then we don't want problems later in the execution.  
                }
            }
            
            private void ConnectionCompleted(TimeSpan testTime)
            {
            }

            /// <summary>
            /// Assigns the local machine as a connect point based on the installed product and environment.
            /// </summary>
            private void AssignSelfConnectPoint()
            {
                List<ConnectPointSample> points = new List<ConnectPointSample>();
                ConnectPointSample preferredPoint = null;
                string localComputerName;
                string localFullComputerName;
                ushort localMgmtPort;
                if (Deployment.DetectHostInfo(out localComputerName, out localFullComputerName, out localMgmtPort)
                    && string.Equals(ProductName, Settings.ProductName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // When host info is found and this entry is the locally installed product, the
                    // host's full name and management port become the only point. Later
                    // configuration is then ignored.
                    _SingleConnectPoint = true;
                    preferredPoint = new ConnectPointSample(new ConnectPoint(localFullComputerName, localMgmtPort), ProductName);
                    points.Add(preferredPoint);
                }
                else
                {
                    _SingleConnectPoint = false;
                    ConnectPoint datastorePoint = ConnectPointSettings.GetConnectPoint(ProductName);
                    if (datastorePoint != null)
                    {
                        preferredPoint = new ConnectPointSample(datastorePoint, ProductName);
                        points.Add(preferredPoint);
                    }
                    ConnectPointSample pdcPoint;
                    // The domain's PDC is tried for Site Management only when no address is saved.
                    // The check blocks for up to the max wait time inside the constructor.
                    if (datastorePoint == null && ProductName.Equals("Site Management") && TryCreatePDCPoint(out pdcPoint))
                    {
                        preferredPoint = pdcPoint;
                        points.Add(preferredPoint);
                    }
                    if (datastorePoint == null && ProductName.Equals("Database"))
                    {
                        var cs = new ProductSettings().ConnectionString;
                        // Outside the PostgreSQL case, loopback and the Site Management host are
                        // both tried on port 5432. If Site Management has no saved address,
                        // only loopback is tried.
                        if (false == string.IsNullOrWhiteSpace(cs) && ProductSettings.Current.IsPostgreSQL)
                        {
                            preferredPoint = ConvertNameToConnectPoint(cs);
                            points.Add(preferredPoint);
                        }
                        else
                        {
                            preferredPoint = new ConnectPointSample("127.0.0.1", 5432, "Database");
                            points.Add(preferredPoint);

                            ConnectPoint mgmtHostPoint = ConnectPointSettings.GetConnectPoint("Site Management");
                            if (mgmtHostPoint != null)
                            {
                                ConnectPointSample mgmtPoint = new ConnectPointSample(new ConnectPoint(mgmtHostPoint.Address, 5432), "Database");
                                points.Add(mgmtPoint);
                            }
                        }
                    }
                }
                // The array is replaced here without taking either lock.
                _ConnectPoints = points.ToArray();
                if (preferredPoint != null)
                {
                    this.SetConnectPoint(preferredPoint);
                }
            }

            /// <summary>
            /// Converts a "fully qualified server string" into a bona fide connect point.
            /// </summary>
            /// <param name="fullQualifiedServerString">The fully qualified server string.</param>
            /// <returns>The connect point</returns>
            public static ConnectPointSample ConvertNameToConnectPoint(string fullQualifiedServerString)
            {
                System.Data.Common.DbConnectionStringBuilder csb = new System.Data.Common.DbConnectionStringBuilder();
                csb.ConnectionString = fullQualifiedServerString;
                // The connection string must contain Host and Port keys. A missing key throws from
                // the indexer, and a non-numeric port throws from int.Parse.
                string host = csb["Host"].ToString();
                int port = int.Parse(csb["Port"].ToString());
                return new ConnectPointSample(host, port, "Database");
            }

            private bool TryCreatePDCPoint(out ConnectPointSample connectPoint)
            {
                connectPoint = null;
                try
                {
                    System.DirectoryServices.ActiveDirectory.DomainController pdc = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().PdcRoleOwner;
                    if (pdc == null || pdc.IPAddress == null)
                    {
                        Trace.WriteLine(string.Format("No domain controlled was found, or no IP Addresses were associated with the domain controller."));
                        return false;
                    }
                    Trace.WriteLine(string.Format("The IPAddress of the domain controller '{1}' was determined to be {0}", pdc.IPAddress, pdc.Name));
                    // Site Management on the PDC is assumed to listen on port 3999.
                    connectPoint = new ConnectPointSample(new ConnectPoint(pdc.IPAddress, 3999), "Site Management");
                    connectPoint.ValidateConnectPoint(_MaxWaitTime);
                    return true;
                }
                catch (Exception ex)
                {
                    // connectPoint is still null only if the failure came before it was built.
                    // After that, ValidationDate has been set by ValidateConnectPoint.
                    if (connectPoint == null)
                    {
                        Trace.WriteLine(string.Format("There was an exception getting a connect point to the PDC. '{0}'", ex.Message));
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("There was an exception testing a connect point to the PDC. '{0}'", connectPoint.ValidationError.Message));
                    }
                    return false;
                }
            }

            private ConnectPointSample TranslateConnectPointSample(ConnectPoint input)
            {
                // Existing samples are reused, so their timing history and validity state carry
                // over.
                if (input is ConnectPointSample)
                {
                    return input as ConnectPointSample;
                }
                else
                {
                    return new ConnectPointSample(input, ProductName);
                }
            }
            private bool EqualsPreferredPoint( ConnectPointSample input )
            {
                // Both address and port must match. Address comparison is case-sensitive.
                if (input.Address.Equals(_PreferredConnectPoint.Address))
                {
                    int port = input.Port; //There's some sort of compile time conflict when comparing the port with the == operator.  This seems to resolve it.
                    return port.Equals(_PreferredConnectPoint.Port);
                }
                return false;
            }
        }
    }
}
