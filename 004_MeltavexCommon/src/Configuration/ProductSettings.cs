using System;
using System.Diagnostics;
using System.Configuration;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Settings for a Meltavex Product.
    /// </summary>
    public class ProductSettings : Settings
    {
        /// <summary>
        /// Accesses the settings for the currently installed product.
        /// </summary>
        public static readonly ProductSettings Current = new ProductSettings();

        static ProductSettings()
        {
        }

        /// <summary>
        /// Creates a new instance of settings that uses the static properties providing a wrapper around this constructor.
        /// </summary>
        public ProductSettings()
            : this(ProductName, new Version(FileVersionInfo.ProductVersion))
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified product.
        /// </summary>
        /// <param name="productName">The product to access settings for.</param>
        public ProductSettings(string productName)
            : this(productName, new Version(FileVersionInfo.ProductVersion))
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified version of the specified product.
        /// </summary>
        /// <param name="productName">The product to access settings for.</param>
        /// <param name="version">The version of the specified product to access settings for.</param>
        public ProductSettings(string productName, Version version)
            : base(productName, version, null, null)
        {
            this._productName = productName;
        }

        /// <summary>
        /// Gets the full path to the Product's InstallPath registry key.
        /// </summary>
        public static string InstallPath
        {
            get { return Current.ProductInstallPath; }
        }

        /// <summary>
        /// Gets/sets the full path to the Product's InstallPath registry key.
        /// </summary>
        public string ProductInstallPath
        {
            get { return Ubiquitous.GetString("InstallPath", ""); }
            set { Ubiquitous.SetString("InstallPath", value); }
        }

        public static int PercentOfQueriesToRunAgainstReplica
        {
            get { return Current.Site.GetInt("Percent Of Queries To Run Against Replica", 100); }
        }

        [Obsolete("This has too often been misused and therefore is no longer supported, and will always just return true", true)]
        public static bool ConnectToSiteServer
        {
            get { return true; }
            set { } //We can't set new values
        }

        /// <summary>
        /// Gets the LicenseUpdateInterval which is an hour value restricted to between 1 and 24, default here is 3
        /// </summary>
        public static TimeSpan LicenseUpdateInterval
        {
            get
            {
                string name = "License Update Interval (hours)";
                return TimeSpan.FromHours(Math.Min(24, Math.Max(1,
                    Current.Site.GetInt(name, 3))));
            }
        }

        internal const string IsIsolatedSettingName = "Is Isolated (Do NOT Edit)";

        private string _productName;
        private static string _ConnectionStringOverride = null;
        private string _ConnectionString;
        private string _IsolatedConnectionString;

        public static void OverrideConnectionString(string connectionString)
        {
            _ConnectionStringOverride = connectionString;
        }

        public string ConnectionString
        {
            get
            {
                if (_ConnectionStringOverride != null)
                {
                    return _ConnectionStringOverride;
                }

                string connectionString = _ConnectionString;
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    return connectionString;
                }

                int port = TenantHelper.GetDefaultPortForService("Database", "Main");
                string defaultConnectionString = string.Format("Host=127.0.0.1;Port={0};Database=meltavex;Unicode=True;Integrated Security=True", port);
                string setting = Ubiquitous.GetString("Connection String", defaultConnectionString);

                if (ConnectionStringHelper.IsPostgreSQL(setting))
                {
                    var builder = new DbConnectionStringBuilder();
                    builder.ConnectionString = setting;
                    if (!builder.ContainsKey("user id"))
                    {
                        builder["user id"] = Environment.UserName.ToLower();
                    }
                    if (!builder.ContainsKey("transaction scope local"))
                    {
                        builder["transaction scope local"] = true.ToString();
                    }
                    connectionString = builder.ConnectionString;
                }
                else
                {
                    string initialCatalog = _productName;
                    if (_productName.Equals("NovaRIS", StringComparison.InvariantCultureIgnoreCase))
                    {
                        initialCatalog = "NovaRIS6";
                    }

                    var builder = new SqlConnectionStringBuilder(setting);
                    if (string.IsNullOrEmpty(builder.InitialCatalog))
                    {
                        builder.InitialCatalog = initialCatalog;
                    }

                    builder.ApplicationName = _productName;
                    connectionString = builder.ConnectionString;
                }

                _ConnectionString = connectionString;
                return connectionString;
            }
            set
            {
                _ConnectionString = null;
                _IsolatedConnectionString = null;

                if (ConnectionStringHelper.IsPostgreSQL(value))
                {
                    Ubiquitous.SetString("Connection String", value);
                    return;
                }

                var builder = new SqlConnectionStringBuilder(value);
                Ubiquitous.SetString("Connection String", builder.ToString());
            }
        }

        public bool IsPostgreSQL
        {
            get { return ConnectionStringHelper.IsPostgreSQL(ConnectionString); }
        }

        private static Dictionary<string, bool> _IsIsolatedByProduct = new Dictionary<string, bool>();
        public bool IsIsolated
        {
            get
            {
                if (!_IsIsolatedByProduct.ContainsKey(this._productName))
                    _IsIsolatedByProduct[this._productName] = Ubiquitous.GetBool(IsIsolatedSettingName, true);
                return _IsIsolatedByProduct[this._productName];
            }
            set
            {
                Ubiquitous.SetBool(IsIsolatedSettingName, value);
                _IsIsolatedByProduct[this._productName] = value;
            }
        }

        public string IsolatedConnectionString
        {
            get
            {
                if (!IsIsolated)
                {
                    throw new NotSupportedException("This server is not isolated, no isolated connection string is available.");
                }

                if (_ConnectionStringOverride != null)
                {
                    return _ConnectionStringOverride;
                }

                if (!string.IsNullOrWhiteSpace(_IsolatedConnectionString))
                {
                    return _IsolatedConnectionString;
                }

                string result = Ubiquitous.GetString("Isolated Connection String", string.Empty);
                DbConnectionStringBuilder builder;
                if (string.IsNullOrWhiteSpace(result))
                {
                    if (Ubiquitous.Exists("Connection String"))
                    {
                        result = Ubiquitous.GetString("Connection String", string.Empty);
                    }

                    if (string.IsNullOrEmpty(result))
                    {
                        int port = TenantHelper.GetDefaultPortForService("Database", "Main");
                        result = string.Format("Host=127.0.0.1;Port={0};Database=meltavex;Unicode=True;Integrated Security=True", port);
                    }

                    Ubiquitous.SetString("Isolated Connection String", result);
                }

                builder = new DbConnectionStringBuilder();
                builder.ConnectionString = result;
                if (!builder.ContainsKey("user id"))
                {
                    builder["user id"] = Environment.UserName.ToLower();
                }
                if (!builder.ContainsKey("transaction scope local"))
                {
                    builder["transaction scope local"] = true.ToString();
                }

                _IsolatedConnectionString = builder.ConnectionString;
                return _IsolatedConnectionString;
            }
        }
    }
}
