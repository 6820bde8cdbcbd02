namespace Meltavex.Common.Configuration.ConnectPoints
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using Meltavex.Common.Remoting;
    using Meltavex.Remote.Client;

    // ProductConnectionManagers are used to manage ConnectPoints for any given product that is using the ConnectPointManager.
    // ProductServices or ProductPublications should not need to have direct access to a ProductConnectionManager.
    // Further, only the ConnectPointManager needs to touch a ProductConnectionManager.
    // Not even Services of the ConnectPointManager should go directly to a ProductConnectionManager.
    internal static class ProductConnectionManager
    {
        /// <summary>
        /// Default address per product name, matched with the dictionary's default case-sensitive
        /// comparer; SetLocalhostAddress can overwrite or add entries.
        /// </summary>
        private static Dictionary<string, string> _ProductAddresses;
        /// <summary>
        /// Default port per product name, matched the same way; SetLocalhostPort can overwrite or
        /// add entries.
        /// </summary>
        private static Dictionary<string, int> _ProductPorts;
        /// <summary>
        /// Names whose manager offers only the fixed default point instead of configured points. It
        /// is filled at type initialization in isolated mode and changed through the Add/Remove
        /// methods; HashSet ignores a duplicate add and a missing remove.
        /// </summary>
        private static HashSet<string> _ProductsUsingIsolatedConnectionManager;

        static ProductConnectionManager()
        {
            _ProductAddresses = new Dictionary<string, string>();
            _ProductPorts = new Dictionary<string, int>();
            _ProductsUsingIsolatedConnectionManager = new HashSet<string>();

            _ProductAddresses.Add("Database", "127.0.0.1");
            _ProductAddresses.Add("Object Store", "http://127.0.0.1");
            _ProductAddresses.Add("NovaPACS", "127.0.0.1");
            _ProductAddresses.Add("NovaRIS", "127.0.0.1");
            _ProductAddresses.Add("Site Management", "127.0.0.1");

            // The following are used with the isolated connection manager before it has a reason to configure connections.
            _ProductAddresses.Add("ImageShare Host", "127.0.0.1");
            _ProductAddresses.Add("Telemetry", "http://127.0.0.1");
            _ProductAddresses.Add("nCompass Core", "https://127.0.0.1");
            _ProductAddresses.Add("Person Index", "https://127.0.0.1");

            _ProductPorts.Add("Database", 5432);
            _ProductPorts.Add("Object Store", 3996);
            _ProductPorts.Add("NovaPACS", 4000);
            _ProductPorts.Add("NovaRIS", 5000);
            _ProductPorts.Add("Site Management", 3999);

            // The following are used with the isolated connection manager before it has a reason to configure connections.
            _ProductPorts.Add("ImageShare Host", 6000);
            _ProductPorts.Add("Telemetry", 4317);
            _ProductPorts.Add("nCompass Core", 443);
            _ProductPorts.Add("Person Index", 3969);

            // In isolated mode, each name that ProductNames.All returns, except the one excluded
            // below, goes into the set, so GetInstance serves those products from the fixed
            // tables.
            if (ProductSettings.Current.IsIsolated)
            {
                foreach (var prodName in ProductNames.All())
                {
                    // Exclude Site Management since it provides the connection points necessary for the others.
                    if (!prodName.Equals("Site Management"))
                    {
                        _ProductsUsingIsolatedConnectionManager.Add(prodName);
                    }
                }
            }
        }

        /// <summary>
        /// Affects only managers created afterwards; a manager already returned by GetInstance
        /// keeps its type.
        /// </summary>
        internal static void AddProductToListUsingIsolatedConnectionManager(String productName)
        {
            _ProductsUsingIsolatedConnectionManager.Add(productName);
        }

        internal static void RemoveProductToListUsingIsolatedConnectionManager(String productName)
        {
            _ProductsUsingIsolatedConnectionManager.Remove(productName);
        }

        internal static IProductConnectionManager GetInstance(string productName)
        {
            return GetInstance(productName, null);
        }

        /// <summary>
        /// The single-argument overload passes a null processor, and the configured manager reads
        /// points from that processor during Initialize, so that overload suits names in the
        /// isolated set.
        /// </summary>
        internal static IProductConnectionManager GetInstance(string productName, ConnectPointConfigurationProcessor configurationProcessor)
        {
            IProductConnectionManager manager = null;

            if (_ProductsUsingIsolatedConnectionManager.Contains(productName))
            {
                manager = new IsolatedProductConnectionManager(productName);
            }
            else
            {
                manager = new ConfiguredProductConnectionManager(productName, configurationProcessor);
            }

            // Initialize loads the starting points and starts the background tester thread, so a
            // returned manager already has points and a running tester.
            manager.Initialize();
            return manager;
        }

        /// <summary>
        /// Throws a plain Exception with the name in Data["Product Name"] when the product has no
        /// entry, for example a name added to the isolated set without a port.
        /// </summary>
        internal static int GetLocalhostPort(string productName)
        {
            if (_ProductPorts.ContainsKey(productName))
            {
                return _ProductPorts[productName];
            }
            else
            {
                Exception ex = new Exception("There is no predefined port for the specified product");
                ex.Data["Product Name"] = productName;
                throw ex;
            }
        }

        /// <summary>
        /// Adds or replaces through the indexer, unlike the Add calls in the static constructor,
        /// which throw on a duplicate name; an isolated manager copies its port when constructed,
        /// so only later managers see the change.
        /// </summary>
        internal static void SetLocalhostPort(string productName, int port)
        {
            _ProductPorts[productName] = port;
        }

        /// <summary>
        /// Throws a plain Exception with the name in Data["Product Name"] when the product has no
        /// address entry.
        /// </summary>
        internal static string GetLocalhostAddress(string productName)
        {
            if (_ProductAddresses.ContainsKey(productName))
            {
                return _ProductAddresses[productName];
            }
            else
            {
                Exception ex = new Exception("There is no defined address for the specified product");
                ex.Data["Product Name"] = productName;
                throw ex;
            }
        }

        /// <summary>
        /// Adds or replaces the entry; only managers constructed afterwards pick it up.
        /// </summary>
        internal static void SetLocalhostAddress(string productName, string address)
        {
            _ProductAddresses[productName] = address;
        }

        /// <summary>
        /// Parses the string with the generic builder, whose keys are case-insensitive; for
        /// example, "Host=dbhost;Port=1234" yields a point at dbhost:1234 tagged with the
        /// "Database" product. A missing Host or Port key makes the indexer throw, and a
        /// non-numeric port makes int.Parse throw FormatException.
        /// </summary>
        internal static ManagedConnectPoint ConnectionStringToDatabasePort(string connectionString)
        {
            var builder = new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };
            var host = builder["Host"].ToString();
            int port = int.Parse(builder["Port"].ToString());

            ManagedConnectPoint cp = new ManagedConnectPoint(host, port, "Database");
            return cp;
        }
    }
}
