/*
 * Reads and writes the PostgreSQL-related values kept in the "Database" product settings, and
 * derives service names, state keys and the binaries path from them. Subclasses change only the
 * instance name, which flows into both GetServiceName and GetRunningStateKeyName. GetDataDirectory
 * is the one path that goes outside the settings. It builds the service name for the current
 * version, reads that service's ImagePath from the Windows registry, and parses the -D argument
 * out of the command line.
 */
using System;
using System.Net;
using Microsoft.Win32;
using Meltavex.Common.Configuration;
using Meltavex.PostgreSql.InstallationSupport;

namespace PostgreSQL.Data.Helper
{
    public abstract class PgSqlSettingsBase
    {
        protected const string PostgreSQLBinaryRootKeyName = "PostgreSQL Binary Root";

        public const string PostgreSqlVersionKeyName = "Current PostgreSQL Version";

        private const string _PostgreSqlNextVersionKeyName = "Next PostgreSQL Version";

        private const string _DisableIpV6KeyName = "Disable IPv6";

        private const string _ReplicationAddressOverrideKeyName = "Replication Address Override";

        private const string _UserInitiatedUpgradeKeyName = "User Initiated PostgreSQL Upgrade";

        private const string _PointInTimeRecoveryKeyName = "Enable PointInTime Recovery";

        private const string _DisableAutomaticUpgradeKeyName = "Disable Automatic Upgrades";

        protected virtual ProductSettings ProductSettings
        {
            get
            {
                return _ProductSettings2;
            }
        }

        /// <summary>
        /// Each instance opens its own "Database" product settings; the virtual ProductSettings
        /// property lets subclasses supply another store.
        /// </summary>
        private ProductSettings _ProductSettings2 = new ProductSettings("Database");

        /// <summary>
        /// For example "State - Main", or "State - Main-Integration" in the integration subclass.
        /// </summary>
        protected virtual string GetRunningStateKeyName(bool main)
        {
            return "State - " + GetServiceInstanceName(main);
        }

        protected virtual string GetServiceInstanceName(bool main)
        {
            return (main ? "Main" : "Local");
        }

        /// <summary>
        /// Uses CurrentVersion, so a current version must be stored.
        /// </summary>
        public virtual string GetServiceName(bool main)
        {
            return GetServiceName(main, CurrentVersion);
        }

        /// <summary>
        /// With a FeatureVersion of "12" and main true, this gives "PostgreSQL 12 Main"; version
        /// must be non-null.
        /// </summary>
        public string GetServiceName(bool main, PgSqlVersion version)
        {
            return "PostgreSQL " + version.FeatureVersion + " " + GetServiceInstanceName(main);
        }

        #region IPgSqlSettings Members

        /// <summary>
        /// Only the feature version is stored, so a read builds a PgSqlVersion from that string
        /// alone. Storing null writes an empty string, which reads back as null.
        /// </summary>
        public virtual PgSqlVersion CurrentVersion
        {
            get
            {
                String currentVersionString = ProductSettings.Ubiquitous.GetString(PostgreSqlVersionKeyName, String.Empty);
                if (String.IsNullOrEmpty(currentVersionString))
                {
                    return null;
                }
                return new PgSqlVersion(currentVersionString);
            }
            protected set
            {
                String currentVersionString = String.Empty;
                if (value != null)
                {
                    currentVersionString = value.FeatureVersion;
                }
                ProductSettings.Ubiquitous.SetString(PostgreSqlVersionKeyName, currentVersionString);
            }
        }

        public virtual PgSqlVersion NextVersion
        {
            get
            {
                // When no next version is stored, this falls back to the current feature version,
                // so CurrentVersion must not be null in that case.
                return new PgSqlVersion(ProductSettings.Ubiquitous.GetString(_PostgreSqlNextVersionKeyName, CurrentVersion?.FeatureVersion));
            }
            // value must be non-null, since its FeatureVersion is read unconditionally.
            set
            {
                ProductSettings.Ubiquitous.SetString(_PostgreSqlNextVersionKeyName, value.FeatureVersion);
            }
        }

        public virtual bool UserInitiatedUpgrade
        {
            get
            {
                return ProductSettings.Ubiquitous.GetBool(_UserInitiatedUpgradeKeyName, false);
            }
            set
            {
                ProductSettings.Ubiquitous.SetBool(_UserInitiatedUpgradeKeyName, value);
            }
        }

        public virtual bool DisableAutomaticUpgrades
        {
            get
            {
                return ProductSettings.Ubiquitous.GetBool(_DisableAutomaticUpgradeKeyName, false);
            }
            set
            {
                ProductSettings.Ubiquitous.SetBool(_DisableAutomaticUpgradeKeyName, value);
            }
        }

        /// <summary>
        /// Defaults to false; only subclasses can change it.
        /// </summary>
        public virtual bool DisableIPv6
        {
            get
            {
                return ProductSettings.Ubiquitous.GetBool(_DisableIpV6KeyName, false);
            }
            protected set
            {
                ProductSettings.Ubiquitous.SetBool(_DisableIpV6KeyName, value);
            }
        }

        /// <summary>
        /// Returns null when the stored override is missing, blank, or not a parseable IPv4 or IPv6
        /// address.
        /// </summary>
        public virtual IPAddress ReplicationAddressOverride
        {
            get
            {
                String addressOverride = ProductSettings.Ubiquitous.GetString(_ReplicationAddressOverrideKeyName, String.Empty);
                IPAddress address;
                if (!String.IsNullOrWhiteSpace(addressOverride) && IPAddress.TryParse(addressOverride, out address))
                {
                    return address;
                }
                return null;
            }
        }

        /// <summary>
        /// Throws ArgumentException when the service is not registered or its command line has no
        /// -D argument.
        /// </summary>
        public virtual string GetDataDirectory(bool main)
        {
            string serviceName = GetServiceName(main);
            string serviceCommand = GetServiceCommand(serviceName);
            return GetDataPathFromService(serviceCommand);
        }

        public virtual string DBProductInstallPath
        {
            get
            {
                return ProductSettings.ProductInstallPath;
            }
        }

        /// <summary>
        /// The binary root defaults to the "PostgreSQL" folder under Program Files, and a blank
        /// stored value is overwritten with that default. A root R with feature version "12" gives
        /// R\12\bin; with no current version the result is an empty string.
        /// </summary>
        public virtual string PostgreSQLBinaryPath
        {
            get
            {
                var programFilesPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL");
                string psqlBinaries = ProductSettings.Ubiquitous.GetString(PostgreSQLBinaryRootKeyName,
                                                                           programFilesPath);

                if (String.IsNullOrWhiteSpace(psqlBinaries))
                {
                    ProductSettings.Ubiquitous.SetString(PostgreSQLBinaryRootKeyName, programFilesPath);
                    psqlBinaries = programFilesPath;
                }

                if (CurrentVersion == null)
                    return string.Empty;
                else
                    return System.IO.Path.Combine(psqlBinaries, CurrentVersion.FeatureVersion, "bin");
            }
        }

        /// <summary>
        /// A missing key, or any exception while reading the stored integer, yields Undefined.
        /// </summary>
        public virtual RunningState GetState(bool main)
        {
            string stateKeyName = GetRunningStateKeyName(main);
            try
            {
                return (RunningState)ProductSettings.Ubiquitous.GetInt(stateKeyName, (int)RunningState.Undefined);
            }
            catch (Exception)
            {
            }
            return RunningState.Undefined;
        }

        public virtual void SetState(bool main, RunningState state)
        {
            string stateKeyName = GetRunningStateKeyName(main);
            ProductSettings.Ubiquitous.SetInt(stateKeyName, (int)state);
        }

        /// <summary>
        /// Unlike the other flags here, this one defaults to true when nothing is stored.
        /// </summary>
        public virtual bool PointInTimeRecoveryEnabled
        {
            get
            {
                return ProductSettings.Ubiquitous.GetBool(_PointInTimeRecoveryKeyName, true);
            }
            set
            {
                ProductSettings.Ubiquitous.SetBool(_PointInTimeRecoveryKeyName, value);
            }
        }

        #endregion

        /// <summary>
        /// Extracts the data directory that follows the -D switch in a service command line.
        /// </summary>
        internal static string GetDataPathFromService(string serviceCommand)
        {
            int dIndex = serviceCommand.IndexOf(" -D ") + 4;
            // IndexOf returns -1 when " -D " is absent, which gives 3, so this check rejects that
            // case; it also rejects a match starting before index 6.
            if (dIndex < 10)
            {
                throw new ArgumentException("Could not find the data path.")
                          {
                              Data = {{"serviceCommand", serviceCommand}}
                          };
            }

            char delainmiter = ' ';
            // A quoted path is read up to the closing quote, an unquoted one up to the next space.
            // For example, -D "C:\My Data" -w yields C:\My Data, while -D C:\data -w yields
            // C:\data.
            if (serviceCommand[dIndex] == '"')
            {
                dIndex++;
                delainmiter = '"';
            }

            int length = serviceCommand.IndexOf(delainmiter, dIndex) - dIndex;
            return serviceCommand.Substring(dIndex, length);
        }

        /// <summary>
        /// Returns the directory holding pg_ctl.exe, without a trailing separator. For a quoted
        /// "C:\pg\bin\pg_ctl.exe", end is 11, then head becomes 1 and end 10, and Substring(1, 9)
        /// gives C:\pg\bin. Unquoted, end is 10 and Substring(0, 9) gives the same result.
        /// </summary>
        internal static string GetBinaryPathFromService(string serviceCommand)
        {
            int end = serviceCommand.IndexOf(@"pg_ctl.exe");
            // Rejects both a missing name (-1) and one at index 0, which would leave no directory
            // before it.
            if (end < 1)
            {
                throw new ArgumentException("Could not find the binary path.")
                          {
                              Data = {{"serviceCommand", serviceCommand}}
                          };
            }

            int head = 0;
            if (serviceCommand[0] == '"')
            {
                head++;
                end--;
            }

            return serviceCommand.Substring(head, end - 1);
        }

        /// <summary>
        /// Opens the subkey named serviceName under HKLM\System\CurrentControlSet\Services and
        /// returns its ImagePath, the command line the service runs.
        /// </summary>
        internal static string GetServiceCommand(string serviceName)
        {
            var binaryRegKey = Registry.LocalMachine.OpenSubKey(@"System").OpenSubKey(@"CurrentControlSet").OpenSubKey(
                @"Services").OpenSubKey(serviceName);
            // A missing service subkey is reported as an ArgumentException carrying the service
            // name in Data.
            if (binaryRegKey == null)
            {
                throw new ArgumentException("Could not find the designated service.")
                          {
                              Data = {{"ServiceName", serviceName}}
                          };
            }

            return binaryRegKey.GetValue(@"ImagePath").ToString();
        }
    }
}
