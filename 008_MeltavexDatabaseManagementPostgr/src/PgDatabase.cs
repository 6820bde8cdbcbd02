/*
 * Manages one PostgreSQL cluster on this machine, either the main one or the local one, from
 * outside the server. It finds the cluster through shared settings, controls its Windows service,
 * and runs the PostgreSQL command-line tools (pg_dump, pg_dumpall, pg_basebackup, psql, pg_ctl) as
 * child processes. Connection strings for both clusters are built once into static fields, with
 * the local cluster on the main port plus one, and each instance reads its own through the lazily
 * cached ConnectionString. Backup, vacuum and reindex run inside a SerializedDatabaseOperation
 * that is started first and ended in a finally block with a success flag. Point-in-time recovery
 * and replication setup rewrite files in the data directory and in a sibling backup_settings
 * folder, choosing recovery.conf or signal files by server version, and then restart the service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.IO.Compression;
using Meltavex.Instrumentation;
using Meltavex.Data;
using Meltavex.Data.Npgsql;
using System.Text;
using System.Threading;
using Meltavex.PostgreSql.InstallationSupport;
using System.Threading.Tasks;
using Meltavex.Common.Configuration;
using Meltavex.DatabaseInstallation.Npgsql;
using Npgsql.PostgresTypes;
using Meltavex.Security;
using System.Net;
using PostgreSQL.Data.Helper;

namespace Meltavex.Database.Management.PostgreSql
{
    /// <summary>
    /// Each instance is bound to one cluster through IsMain. Static members serve both clusters and
    /// are shared across the process, including the connection strings, the history of replication
    /// attempts and the settings stores.
    /// </summary>
    public class PgDatabase : IPgDatabase
    {
		#region Constructor
		/// <summary>
		/// The data directory and the offline backup settings come from the current PostgreSQL
		/// settings for the chosen cluster, while the binary directory is shared by both clusters.
		/// ClusterDescription ("Main" or "Local") also names the data file of each logical backup.
		/// </summary>
		public PgDatabase(bool main)
		{
			IsMain = main;
			ClusterDescription = main ? "Main" : "Local";
			IPgSqlSettings pgSettings = PgSqlSettings.Current;
			BinDirectory = pgSettings.PostgreSQLBinaryPath;
			DataDirectory = pgSettings.GetDataDirectory(main);
			_offlineSettings = new DatabaseOfflineSettings(main);
		}
		
		#endregion


		#region Fields

		/// <summary>
		/// Marker file written into the data directory after a base backup succeeds during
		/// replication setup. If its last write is less than two hours old, InitializeReplication
		/// skips fetching a new base backup.
		/// </summary>
		public const string RestoreStateFileName = "restore.state";

		/// <summary>
		/// Executable name that is used as the WAL archive_command and that InstallWalArchiver
		/// copies into the system directory.
		/// </summary>
		private static string _WalArchiverFile = "NRWalArchiver.exe";
		/// <summary>
		/// Indexes in these schemas are rebuilt with plain REINDEX, never REINDEX CONCURRENTLY,
		/// whatever the server version.
		/// </summary>
		private static readonly string[] PgSchemas = { "pg_catalog", "information_schema" };

		/// <summary>
		/// Backup location settings for this cluster. They supply the backup directory and the
		/// flags that record whether it has been moved.
		/// </summary>
		private DatabaseOfflineSettings _offlineSettings;
		/// <summary>
		/// Machine and ubiquitous settings stores shared by all instances. They back the timeout
		/// properties and the time of the next update check.
		/// </summary>
		private static Settings _Settings = new Settings("Database Management");
		private static ProductSettings _ProductSettings = new ProductSettings();

		/// <summary>
		/// Static caches that InitConnectionStrings fills together; null means they are not built
		/// yet. Setting MainConnectionString rebuilds both.
		/// </summary>
		private static string _MainConnectionString = null;
		private static string _LocalConnectionString = null;
		/// <summary>
		/// Holds the last restore timeout read from settings. It starts at five hours and is also
		/// the fallback passed to the settings read.
		/// </summary>
		private static TimeSpan _DefaultRestoreTimeOut = TimeSpan.FromHours(5);

		/// <summary>
		/// Process-wide switch that makes InitializeReplication refuse to run while true.
		/// </summary>
		public static bool PreventReplicationInitialization;
		/// <summary>
		/// UTC times of successful replication initializations in this process.
		/// InitializeReplication allows at most two within any 24-hour window, and the list is
		/// never trimmed, so it resets only when the process restarts.
		/// </summary>
		private static readonly List<DateTime> _ReplicationInitializations = new List<DateTime>();

		public readonly bool IsMain;
		private string _connectionString;
		public readonly string ClusterDescription;

		private string _host;

		public readonly string DataDirectory;
		public readonly string BinDirectory;

		/// <summary>
		/// Schema that holds the maintenance_operations table, which GetOperationHistory reads and
		/// DeleteOldDatabaseItems prunes.
		/// </summary>
		public const string MaintenanceSchema = "site";

		/// <summary>
		/// Settings key under which the earliest time for the next PostgreSQL binary update check
		/// is stored as a round-trip string.
		/// </summary>
		private const string _RegKeyName_PostgreSqlBinaryCheck = "Next PostgreSQL Binary Update Check";

		#endregion

		#region Properties

		/// <summary>
		/// Win32 call that writes the short 8.3 form of an existing path into the buffer. It
		/// returns 0 on failure and otherwise a length. The public GetShortPathName overload wraps
		/// it.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int GetShortPathName(String path, StringBuilder shortPath, int shortPathLength);

		/// <summary>
		/// REINDEX CONCURRENTLY is used only when the installed server is version 12.0 or later.
		/// </summary>
		private static PgSqlVersion MinVersionForConcurrentReIndex
		{
			get { return new PgSqlVersion(12, 0); }
		}

		/// <summary>
		/// The archiver lives in the Windows system directory, which is on the default search path,
		/// so the archive_command can name it without a folder.
		/// </summary>
		private static string WalArchiverPath
		{
			get { return System.IO.Path.Combine(Environment.SystemDirectory, _WalArchiverFile); }
		}

		#endregion



		#region Public Properties

		/// <summary>
		/// The getter builds the string lazily on first read, from the default tenant port of the
		/// main database service on the loopback address. The setter rejects blank input and
		/// rebuilds both the main and local strings from the value. Instances that have already
		/// cached their ConnectionString keep the old value.
		/// </summary>
		public static string MainConnectionString
		{
			get
			{
				if (_MainConnectionString == null)
				{
					InitConnectionStrings();
				}
				return _MainConnectionString;

			}
			set
			{
				if (String.IsNullOrWhiteSpace(value))
				{
					throw new ArgumentException("Incoming connection string is invalid.");
				}
				InitConnectionStrings(value);
			}
		}

		/// <summary>
		/// The local cluster's string is derived from the main one, so reading it first also builds
		/// the main string.
		/// </summary>
		private static string LocalConnectionString
		{
			get
			{
				if (_LocalConnectionString == null)
				{
					InitConnectionStrings();
				}
				return _LocalConnectionString;
			}
		}

		/// <summary>
		/// Builds a fixed source from the loopback host and the default main service port, then
		/// hands its string to the overload that splits it into main and local.
		/// </summary>
		private static void InitConnectionStrings()
		{
			IConnectionStringSource source = new NpgsqlFixedConnectionStringSource("127.0.0.1", (ushort)TenantHelper.GetDefaultPortForService("Database", "Main"));
			InitConnectionStrings(source.GetConnectionString(false));
		}

		/// <summary>
		/// Normalizes the string through the Npgsql builder and stores it as main, then stores the
		/// same settings with the port raised by one as local. Example: a main port of 5432 gives a
		/// local port of 5433, with the same credentials and database.
		/// </summary>
		private static void InitConnectionStrings(string connectionString)
		{
			var builder = new NpgsqlConnectionStringBuilder(connectionString);
			_MainConnectionString = builder.ConnectionString;
			builder.Port += 1;
			_LocalConnectionString = builder.ConnectionString;
		}

		#region Static Methods

		/// <summary>
		/// Returns two new instances every call, main first and local second.
		/// </summary>
		public static PgDatabase[] GetDatabases()
		{
			return new[] { new PgDatabase(true), new PgDatabase(false) };
		}

		/// <summary>
		/// Stored in machine settings as minutes, so the default of 2.5 hours reads as 150. It is
		/// also the lock length for backup, vacuum and reindex operations, and it drives the
		/// lock-extension loop in BackupDatabase.
		/// </summary>
		public static TimeSpan BackupTimeOut
		{
			get
			{
				// set in configuration file 

				TimeSpan defaultValue = TimeSpan.FromHours(2.5);
				return TimeSpan.FromMinutes(_Settings.Machine.GetDouble("Backup Timeout (min)", defaultValue.TotalMinutes));
			}
			set
			{
				// set in configuration file 
				_Settings.Machine.SetDouble("Backup Timeout (min)", value.TotalMinutes);
			}
		}

		/// <summary>
		/// Unlike the other timeouts, a failed settings read is swallowed and the cached value is
		/// returned, which is five hours at first. A successful read replaces the cache for later
		/// calls.
		/// </summary>
		public static TimeSpan RestoreTimeOut
		{
			get
			{
				// set in configuration file 

				try
				{
					_DefaultRestoreTimeOut = TimeSpan.FromMinutes(_Settings.Machine.GetDouble("Restore Timeout (min)", _DefaultRestoreTimeOut.TotalMinutes));
				}
				catch (Exception)
				{
				}
				return _DefaultRestoreTimeOut;
			}
			set
			{
				// set in configuration file 
				_Settings.Machine.SetDouble("Restore Timeout (min)", value.TotalMinutes);
			}
		}

		/// <summary>
		/// VacuumAnalyze applies this per table as the command timeout in seconds. The default of
		/// 150 minutes becomes 9000 seconds.
		/// </summary>
		public static TimeSpan VacuumAnalyzeTimeOut
		{
			get
			{
				// set in configuration file 

				TimeSpan defaultValue = TimeSpan.FromHours(2.5);
				return TimeSpan.FromMinutes(_Settings.Machine.GetDouble("Vacuum Analyze Timeout (min)", defaultValue.TotalMinutes));
			}
			set
			{
				// set in configuration file 
				_Settings.Machine.SetDouble("Vacuum Analyze Timeout (min)", value.TotalMinutes);
			}
		}

		/// <summary>
		/// Stored in minutes, so the default of eight hours reads as 480.
		/// </summary>
		public static TimeSpan RebuildIndexTimeOut
		{
			get
			{
				// set in configuration file 

				TimeSpan defaultValue = TimeSpan.FromHours(8);
				return TimeSpan.FromMinutes(_Settings.Machine.GetDouble("Rebuild Index Timeout (min)", defaultValue.TotalMinutes));
			}
			set
			{
				// set in configuration file 
				_Settings.Machine.SetDouble("Rebuild Index Timeout (min)", value.TotalMinutes);
			}
		}

		/// <summary>
		/// Stored in minutes, so the default of one hour reads as 60.
		/// </summary>
		public static TimeSpan UpdatePostgreSQLTimeOut
		{
			get
			{
				// set in configuration file 

				TimeSpan defaultValue = TimeSpan.FromHours(1);
				return TimeSpan.FromMinutes(_Settings.Machine.GetDouble("Update PostgreSQL Timeout (min)", defaultValue.TotalMinutes));
			}
			set
			{
				// set in configuration file
				_Settings.Machine.SetDouble("Update PostgreSQL Timeout (min)", value.TotalMinutes);
			}
		}

		#endregion

		#region Instance Properties

        /// <summary>
        /// A table counts as big in GetTablesForFullReindex when its live-row count is strictly
        /// greater than this value.
        /// </summary>
        public int BigTableRows
        {
            get { return _bigTableRows; }
            set { _bigTableRows = value; }
        }

        /// <summary>
        /// Percentage of wasted index space above which GetTablesWithIndexBloat reports a table as
        /// having a bloated index.
        /// </summary>
        public int BloatIndexPercent
        {
            get { return _bloatIndexPercent; }
            set { _bloatIndexPercent = value; }
        }

        /// <summary>
        /// Minimum number of updated plus deleted tuples a big table needs before a full reindex
        /// includes it.
        /// </summary>
        public int TableRowChanges
        {
            get { return _tableRowChanges; }
            set { _tableRowChanges = value; }
        }

        private int _bigTableRows = 100000;
        private int _bloatIndexPercent = 60;
        private int _tableRowChanges = 50000;

        /// <summary>
        /// A value of -1 means the port has not yet been parsed from the connection string.
        /// </summary>
        private int _port = -1;

		/// <summary>
		/// Cached on first read. For the main cluster it is the static main string; otherwise it is
		/// the local string derived from it.
		/// </summary>
		public string ConnectionString
		{
			get
			{
				if (String.IsNullOrWhiteSpace(_connectionString))
				{
					_connectionString = IsMain ? MainConnectionString : LocalConnectionString;
				}

				return _connectionString;
			}
		}

		/// <summary>
		/// Host and Port are parsed together from ConnectionString the first time either one is
		/// read.
		/// </summary>
		public string Host
		{
			get
			{
				if (String.IsNullOrWhiteSpace(_host))
				{
					PopulateHostAndPort();
				}

				return _host;
			}
		}

		public int Port
		{
			get
			{
				if (_port < 0)
				{
					PopulateHostAndPort();
				}

				return _port;
			}
		}

		/// <summary>
		/// Fills both cached fields from a single parse, so Host and Port always come from the same
		/// string.
		/// </summary>
		private void PopulateHostAndPort()
		{
			NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(ConnectionString);
			_host = builder.Host;
			_port = builder.Port;
		}

        /// <summary>
        /// Always returns null; backup locations come from DatabaseOfflineSettings.
        /// </summary>
        [Obsolete("Use the DatabaseOfflineSettings BackupDirectory instead.")]
        public DirectoryInfo BackupDirectory
        {
            get 
            {
                return null;
            }
        }

		#endregion

		#endregion

        #region database specific items

        /// <summary>
        /// Runs pg_dump from the configured binary path as a child process with the given
        /// connection arguments, and waits for it without a time limit. Any non-zero exit throws
        /// ApplicationException with the arguments and exit code in Data.
        /// </summary>
        public static void MakeSchemaOnlyBackup(string schema, string host, string port, string userID, string filepath)
        {
			IPgSqlSettings pgSettings = PgSqlSettings.Current;
			// -s dumps the schema only, in plain SQL (-F p), for the meltavex database. The call
			// waits without a time limit.
			ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(pgSettings.PostgreSQLBinaryPath, "pg_dump.exe"))
            {
                Arguments = string.Format("-h {0} -p {1} -U {2} -n {3} -s -F p -f \"{4}\" meltavex",
                    host, port, userID, schema, filepath),
				WorkingDirectory = pgSettings.PostgreSQLBinaryPath,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Logging.Default.Notify(string.Format("Making a schema only backup for {0} with host: {1} port: {2} userID: {3}",
                    schema, host, port, userID));
            using (Process p = new Process() { StartInfo = startInfo })
            {
                p.Start();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new ApplicationException("Unable to backup PostgreSQL schema: " + schema + ".") { Data = { { "Args", startInfo.Arguments }, { "Return Code", p.ExitCode } } };
                }
            }
        }

        /// <summary>
        /// Drops the schema with CASCADE, which also removes every object in it. This runs only
        /// when the product reports this machine as a backup server; on any other server it throws
        /// InvalidOperationException without touching the database.
        /// </summary>
        [Obsolete("Not really obsolete but executing this could cause data loss. Use '#pragma warning disable 618' and '#pragma warning restore 618' if you are sure you want to use this method.")]
        public static void DropSchema(string schema, string connectionString)
        {
            if (ProductDataProvider.Current.IsBackupServer())
            {
                DbHelper.DefaultHelper.ExecuteNonQuery(connectionString, CommandType.Text, "DROP SCHEMA " + schema + " CASCADE");
            }
            else
            {
                throw new InvalidOperationException("Attempted to drop the schema on a non-backup server");
            }
        }

        /// <summary>
        /// Feeds a plain SQL file, such as one written by MakeSchemaOnlyBackup, to psql against the
        /// database named in the arguments. It is allowed only on a backup server and throws
        /// InvalidOperationException elsewhere. A non-zero psql exit throws with the arguments and
        /// exit code in Data.
        /// </summary>
        [Obsolete("Not really obsolete but executing this could cause data loss. Use '#pragma warning disable 618' and '#pragma warning restore 618' if you are sure you want to use this method.")]
        public static void RestoreSchema(string schema, string host, string port, string userID, string fileName)
        {
			IPgSqlSettings pgSettings = PgSqlSettings.Current;

            if (ProductDataProvider.Current.IsBackupServer())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(pgSettings.PostgreSQLBinaryPath, "psql.exe"))
                {
                    Arguments = string.Format("-h {0} -p {1} -U {2} -d meltavex -f \"{3}\"",
                        host, port, userID, fileName),
					WorkingDirectory = pgSettings.PostgreSQLBinaryPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Logging.Default.Notify(string.Format("Restoring {0} with host: {1} port: {2} userID: {3} ",
                    schema, host, port, userID));
                using (Process p = new Process() { StartInfo = startInfo })
                {
                    p.Start();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        throw new ApplicationException("Unable to restore PostgreSQL schema: " + schema + ".") { Data = { { "Args", startInfo.Arguments }, { "Return Code", p.ExitCode } } };
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("Attempted to drop the schema on a non-backup server");
            }
        }

        /// <summary>
        /// Upserts the 'Product Version' row of the schema's settings table. A null scalar from the
        /// SELECT means there is no row, so the method inserts; any returned value means it
        /// updates. The version is written in its dotted Version.ToString form.
        /// </summary>
        public static void SetSchemaVersionForSchema(string schemaName, Version version, string connectionString)
        {
            string query = "SELECT value FROM " + schemaName + ".settings WHERE name = 'Product Version'";
            string command = DbHelper.DefaultHelper.ExecuteScalar(connectionString, CommandType.Text, query) == null ?
                $"INSERT into {schemaName}.settings (name, value) VALUES('Product Version', '{version.ToString()}')" :
                "UPDATE " + schemaName + ".settings SET value = '" + version.ToString() + "' WHERE name = 'Product Version'";
            DbHelper.DefaultHelper.ExecuteNonQuery(connectionString, CommandType.Text, command);
        }

        /// <summary>
        /// Reads maintenance operations newest first, adding one parameterized condition for each
        /// filter field that is set. An OperationID of zero or less counts as unset. Example: with
        /// only Operation and Success set, the text is the SELECT, then WHERE operation =
        /// :prm_operation AND success = :prm_success, then ORDER BY start_utc DESC.
        /// </summary>
        public MaintenanceOperation[] GetOperationHistory(OperationFilter filter)
        {
            string SELECT_OPERATIONS_FROM = string.Format("SELECT operation_id, start_utc, end_utc, operation, success FROM {0}.maintenance_operations", MaintenanceSchema);

            List<string> whereClauses = new List<string>();
            List<NpgsqlParameter> parms = new List<NpgsqlParameter>();
            if (filter.OperationID != null && filter.OperationID > 0)
            {
                whereClauses.Add("operation_id = :prm_operation_id");
                parms.Add(new NpgsqlParameter("prm_operation_id", filter.OperationID));
            }

            if (!String.IsNullOrWhiteSpace(filter.Operation))
            {
                whereClauses.Add("operation = :prm_operation");
                parms.Add(new NpgsqlParameter("prm_operation", filter.Operation));
            }

            if (filter.StartBeginUTC != null)
            {
                whereClauses.Add(" start_utc >= :prm_start_begin");
                parms.Add(new NpgsqlParameter("prm_start_begin", filter.StartBeginUTC.Value));
            }

            if (filter.StartEndUTC != null)
            {
                whereClauses.Add(" start_utc <= :prm_start_end");
                parms.Add(new NpgsqlParameter("prm_start_end", filter.StartEndUTC.Value));
            }

            if (filter.Success != null)
            {
                whereClauses.Add(" success = :prm_success");
                parms.Add(new NpgsqlParameter("prm_success", filter.Success.Value));
            }

			// Stays null when no filter applies. string.Join renders a null element as empty, so
			// the command is then just the SELECT and the ORDER BY.
			string selectClause = null;
            if (whereClauses.Count > 0)
            {
				selectClause = string.Format("WHERE {0}", string.Join(" AND ", whereClauses));
            }

            string ORDER_LIMIT_CLAUSE = "ORDER BY start_utc DESC";

			var commandArray = new[] { SELECT_OPERATIONS_FROM, selectClause, ORDER_LIMIT_CLAUSE };

			var commandText = string.Join(" ", commandArray);

            var operations = new List<MaintenanceOperation>();

            // end_utc and success map a database NULL to null. start_utc and operation are read as
            // non-null and throw if the column holds NULL.
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, commandText, parms.ToArray()))
            {
                while (reader.Read())
                {
                    operations.Add(new MaintenanceOperation(
                        reader.GetInt32(0),
                        reader.GetDateTime(1).ToLocalTime().ToUniversalTime(),
                        reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2).ToLocalTime().ToUniversalTime(),
                        reader.GetString(3),
                        reader.IsDBNull(4) ? (bool?)null : reader.GetBoolean(4)
                        ));
                }
            }

            return operations.ToArray();
        }

        /// <summary>
        /// Returns null both when the schema has no settings table and when the table has no
        /// 'Product Version' row. The existence check runs first so that a missing table yields
        /// null instead of a query error.
        /// </summary>
        public string GetMeltavexVersionOrNull(string schemaName)
        {
            string query = "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'settings' AND TABLE_SCHEMA = :prm_schema;";
            object value = DbHelper.DefaultHelper.ExecuteScalar(ConnectionString, CommandType.Text, query, new IDataParameter[] { new NpgsqlParameter("prm_schema", schemaName) });
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            query = string.Format("SELECT value FROM {0}.settings WHERE name = 'Product Version'", schemaName);
            value = DbHelper.DefaultHelper.ExecuteScalar(ConnectionString, CommandType.Text, query);
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            return (string)value;
        }

        /// <summary>
        /// Exact, case-sensitive match on the fixed database name. Null, empty or whitespace input
        /// gives false.
        /// </summary>
        public static bool IsMeltavexDatabase(string database)
        {
            if (string.IsNullOrWhiteSpace(database))
            {
                return false;
            }
            return database.Equals("meltavex");
        }

        /// <summary>
        /// Checks the Database keyword of this cluster's connection string, not the server itself.
        /// </summary>
        public bool IsMeltavexDatabase()
        {
            NpgsqlConnectionStringBuilder connection = new NpgsqlConnectionStringBuilder(ConnectionString);
            return IsMeltavexDatabase(connection.Database);
        }

        /// <summary>
        /// Reuses the credentials and database of the main connection string, replacing only the
        /// host and port. The pg_is_in_recovery result is cast directly, so an unreachable server
        /// throws instead of returning false.
        /// </summary>
        public static bool IsInRecovery(string host, int port)
        {
            NpgsqlConnectionStringBuilder connection = new NpgsqlConnectionStringBuilder(MainConnectionString);
            connection.Host = host;
            connection.Port = port;
            string query = "SELECT pg_is_in_recovery();";
            return (bool)DbHelper.DefaultHelper.ExecuteScalar(connection.ConnectionString, CommandType.Text, query);
        }

        /// <summary>
        /// Builds from the cluster's static string rather than the cached ConnectionString, then
        /// queries that host and port.
        /// </summary>
        public bool IsInRecovery()
        {
            NpgsqlConnectionStringBuilder connection = new NpgsqlConnectionStringBuilder(IsMain ? MainConnectionString : LocalConnectionString);
            return IsInRecovery(connection.Host, connection.Port);
        }

        /// <summary>
        /// Only the main cluster replicates, so the local cluster always reports false. For main,
        /// it lists this machine's addresses as quoted SQL literals, adds the configured override
        /// when it is not already present, and counts the rows in the master's pg_stat_replication
        /// whose client_addr is one of them. Any row means true. The master is reached with this
        /// cluster's credentials and the given host and port.
        /// </summary>
        public bool IsActivelyReplicating(string master, int port)
        {
            if (!IsMain)
            {
                return false;
            }

            IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
            List<string> ipAddresses = new List<string>();
            foreach (IPAddress address in addresses)
            {
                // Don't add if it's an IPv6 Address
                if (address.IsIPv6LinkLocal || address.IsIPv6Multicast || address.IsIPv6SiteLocal || address.IsIPv6Teredo)
                {
                    continue;
                }

                ipAddresses.Add(String.Format("'{0}'", address.ToString()));
            }

			// The override is matched by substring against the quoted entries, so it is added only
			// when no existing entry contains its text.
			IPAddress overideAddress = PgSqlSettings.Current.ReplicationAddressOverride;
            if ((overideAddress != null) && !ipAddresses.Any(r => r.Contains(overideAddress.ToString())))
            {
                ipAddresses.Add(String.Format("'{0}'", overideAddress));
            }

            NpgsqlConnectionStringBuilder connection = new NpgsqlConnectionStringBuilder(ConnectionString);
            connection.Host = master;
            connection.Port = port;

            string query = String.Format("SELECT COUNT(*) FROM  pg_stat_replication WHERE client_addr in ({0});", string.Join(", ", ipAddresses));
            object value = DbHelper.DefaultHelper.ExecuteScalar(connection.ConnectionString, CommandType.Text, query);
            return 0 < (long)value;
        }

        public string GetServiceName()
        {
			return PgSqlSettings.Current.GetServiceName(IsMain);
        }

        /// <summary>
        /// Reads the Windows service status under the configured name. For a service that does not
        /// exist, ServiceController throws instead of returning false.
        /// </summary>
        public bool IsRunning()
        {
            return new ServiceController(GetServiceName()).Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// Reading ServiceName from a controller for a missing service throws, and the catch
        /// reports that as not installed. An existing service's name compares equal ignoring case.
        /// </summary>
        public bool IsInstalled()
        {
            ServiceController service = new ServiceController(GetServiceName());

            try
            {
                return service.ServiceName.Equals(GetServiceName(), StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public System.IO.DirectoryInfo GetDataDirectory()
        {
            return new System.IO.DirectoryInfo(DataDirectory);
        }

        /// <summary>
        /// Uses a backup_settings folder beside the data directory and creates it on first use.
        /// Replication and recovery setup keep their template and staged config files there.
        /// </summary>
        public System.IO.DirectoryInfo GetBackupSettingsDirectoryInfo()
        {
            DirectoryInfo backupSettings = new DirectoryInfo(Path.Combine(GetDataDirectory().Parent.FullName, "backup_settings"));

            if (!backupSettings.Exists)
            {
                backupSettings.Create();
            }

            return backupSettings;
        }

        /// <summary>
        /// Converts the server's now() to UTC with DateTime.ToUniversalTime.
        /// </summary>
        public DateTime GetServerUTC()
        {
            object val = DbHelper.DefaultHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT now()");
            return ((DateTime)val).ToUniversalTime();
        }

        /// <summary>
        /// Out-parameter wrapper around the overload that returns ReplicationStateInfo.
        /// </summary>
        public void GetCurrentBackupState(IPAddress[] addresses, out bool isReplicating, out long? lag, out DateTime serverUTC)
        {
            ReplicationStateInfo state = GetCurrentBackupState(addresses);
            isReplicating = state.IsReplicating;
            lag = state.Lag;
            serverUTC = state.ServerTimeUtc;
        }

        /// <summary>
        /// Runs the version-specific lag query on this server. For the first replication client
        /// whose address is in the list, it reports replicating, the byte lag truncated to long,
        /// and the server time in UTC. If no client matches, it reports not replicating with a null
        /// lag and a server time taken from a second query.
        /// </summary>
        public ReplicationStateInfo GetCurrentBackupState(IPAddress[] addresses)
        {
            string query = GetBackupByteLagQuery();
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query))
            {
                while (reader.Read())
                {
                    // client_addr is read as an IPAddress, and Contains uses IPAddress.Equals,
                    // which compares addresses by value.
                    IPAddress client = (IPAddress)reader.GetValue(0);
                    if (addresses.Contains(client))
                    {
                        long lag = (long)reader.GetDouble(1);
                        DateTime serverUTC = reader.GetDateTime(2);
                        serverUTC = serverUTC.ToUniversalTime();
                        return new ReplicationStateInfo
                        {
                            IsReplicating = true,
                            Lag = lag,
                            ServerTimeUtc = serverUTC
                        };
                    }
                }
            }
            return new ReplicationStateInfo()
            {
                IsReplicating = false,
                Lag = null,
                ServerTimeUtc = GetServerUTC()
            };
        }

        /// <summary>
        /// Picks the lag query from the installed server version. Version 10 and later use the WAL
        /// function names, 9.6 up to 10 use the older xlog names, and anything earlier parses the
        /// locations by hand.
        /// </summary>
        private string GetBackupByteLagQuery()
        {
			var PgSqlVersion10 = new PgSqlVersion(10, 0);
			PgSqlVersion legacyVersion = new PgSqlVersion(9, 6);

			var pgSettings = PgSqlSettings.Current;
			if (pgSettings.CurrentVersion >= PgSqlVersion10)
            {
                return GetBackupByteLagQuery10AndUp();
            }

            if (pgSettings.CurrentVersion >= legacyVersion)
            {
                return GetBackupByteLagQuery96();
            }

            return GetBackupByteLagQuery92();
        }

        private string GetBackupByteLagQuery10AndUp()
        {
            // byte_lag is how far the standby's replayed position trails the position already
            // sent, in bytes.
            return "SELECT client_addr, pg_wal_lsn_diff(sent_lsn, replay_lsn) as byte_lag, now() FROM pg_stat_replication;";
        }

        private string GetBackupByteLagQuery96()
        {
            return "SELECT client_addr, pg_xlog_location_diff(sent_location, replay_location) as byte_lag, now() FROM pg_stat_replication;";
        }

        /// <summary>
        /// For servers without a diff function. Each location is text made of two hexadecimal
        /// halves separated by a slash. Each half is padded to eight digits and cast through
        /// bit(32) to bigint, and the outer SELECT combines the halves into a byte difference.
        /// </summary>
        private string GetBackupByteLagQuery92()
        {
            return @"SELECT client_addr, sent_offset - (replay_offset - (sent_xlog - replay_xlog) * 255 * 16 ^ 6 ) AS byte_lag, now()
FROM (
	SELECT client_addr,
		('x' || lpad(split_part(sent_location,   '/', 1), 8, '0'))::bit(32)::bigint AS sent_xlog,
		('x' || lpad(split_part(replay_location, '/', 1), 8, '0'))::bit(32)::bigint AS replay_xlog,
		('x' || lpad(split_part(sent_location,   '/', 2), 8, '0'))::bit(32)::bigint AS sent_offset,
		('x' || lpad(split_part(replay_location, '/', 2), 8, '0'))::bit(32)::bigint AS replay_offset
	FROM pg_stat_replication
) AS s;";
        }

        public string GetPostgreSqlVerboseVersion()
        {
            object val = DbHelper.DefaultHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT version();");
            return (string)val;
        }

        public string[] GetSchemaNames()
        {
            return GetSchemaNames(ConnectionString);
        }

        /// <summary>
        /// Lists schemas whose owner differs from the owner of pg_catalog. This leaves out the
        /// system schemas and any other schema that role owns. GiveRoleReadAccess uses the same
        /// list to choose the schemas it grants on.
        /// </summary>
        private static string[] GetSchemaNames(string connectionString)
        {
            List<string> schemaNames = new List<string>();
            string query = "SELECT nspname FROM pg_namespace WHERE nspowner not in (select nspowner from pg_namespace where nspname = 'pg_catalog')";
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(connectionString, CommandType.Text, query))
            {
                while (reader.Read())
                {
                    schemaNames.Add(reader.GetString(0));
                }
            }
            return schemaNames.ToArray();
        }

        /// <summary>
        /// Returns superuser names in alphabetical order.
        /// </summary>
        public string[] GetSuperUsers()
        {
            List<string> users = new List<string>();
            string query = "SELECT usename FROM pg_user WHERE usesuper = true ORDER BY usename";
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query))
            {
                while (reader.Read())
                {
                    users.Add(reader.GetString(0));
                }
            }
            return users.ToArray();
        }

        /// <summary>
        /// Size in bytes of the database named in the query, whatever database the connection
        /// itself points at.
        /// </summary>
        public long GetDatabaseSize()
        {
            object val = DbHelper.DefaultHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT pg_database_size('meltavex');");
            return (long)val;
        }

        /// <summary>
        /// Truncates toward zero: 5,368,709,120 bytes gives 5120, and 1,048,575 bytes gives 0.
        /// </summary>
        public int GetDatabaseSizeMB()
        {
            return (int)(GetDatabaseSize() / (1024.0 * 1024.0));
        }

        public string GetDatabaseSizePretty()
        {
            object val = DbHelper.DefaultHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT pg_size_pretty(pg_database_size('meltavex'));");
            return (string)val;
        }

        /// <summary>
        /// Creates or alters a login role on this cluster. The name is lowercased first, so role
        /// names are case-insensitive. A new role gets a pg_hba.conf entry before CREATE ROLE runs,
        /// while an existing role keeps its entry. Only Md5 sets a password, and GetRolePrivilege
        /// supplies the attribute clause. Example: user Reader with role readonly and Sspi, not yet
        /// existing, gives CREATE ROLE "reader" LOGIN INHERIT NOSUPERUSER NOCREATEDB NOCREATEROLE
        /// NOREPLICATION, followed by read grants on each listed schema.
        /// </summary>
        public void UpdateRoleAccess(string userName, string password, string loginRole, PgAuthenticationMethod accessMethod)
        {
            userName = userName.ToLower();

            // Single quotes are doubled so the name can sit inside the literal. ILIKE makes the
            // match ignore case.
            string roleExistsText = string.Format("SELECT COUNT(*) > 0 FROM pg_roles WHERE rolname ILIKE '{0}'", userName.Replace("'", "''"));
            bool roleExists = (bool)DbHelper.DefaultHelper.ExecuteScalar(this.ConnectionString, CommandType.Text, roleExistsText);
            string createOrAlter = roleExists ? "ALTER" : "CREATE";
            string rolePrivilege = GetRolePrivilege(loginRole);

            if (!roleExists)
            {
                EnsureUserIsListedInHBA(userName, accessMethod);
            }

            StringBuilder command = new StringBuilder();
            command.AppendFormat("{0} ROLE {1}", createOrAlter, QuoteIdentifier(userName));
            if (accessMethod == PgAuthenticationMethod.Md5)
            {
                // A null password yields an empty literal, WITH PASSWORD ''.
                command.AppendFormat(" WITH PASSWORD '{0}'", password?.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(rolePrivilege))
            {
                command.AppendFormat(" {0}", rolePrivilege);
            }

            DbHelper.DefaultHelper.ExecuteNonQuery(this.ConnectionString, CommandType.Text, command.ToString());

            if (RoleIsReadOnly(loginRole))
            {
                GiveRoleReadAccess(userName);
            }
        }

        /// <summary>
        /// Static variant for callers without an instance. It takes the same steps, but runs
        /// against the given connection string and writes the HBA entry into the given data
        /// directory using the current server version.
        /// </summary>
        public static void UpdateRoleAccess(string userName, string password, string loginRole, PgAuthenticationMethod accessMethod, string connectionString, string dataDirectory)
        {
            userName = userName.ToLower();

            string roleExistsText = string.Format("SELECT COUNT(*) > 0 FROM pg_roles WHERE rolname ILIKE '{0}'", userName.Replace("'", "''"));
            bool roleExists = (bool)DbHelper.DefaultHelper.ExecuteScalar(connectionString, CommandType.Text, roleExistsText);
            string createOrAlter = roleExists ? "ALTER" : "CREATE";
            string rolePrivilege = GetRolePrivilege(loginRole);

            if (!roleExists)
            {
                EnsureUserIsListedInHbaConfig(dataDirectory, userName, accessMethod, false, null);
            }

            StringBuilder command = new StringBuilder();
            command.AppendFormat("{0} ROLE {1}", createOrAlter, QuoteIdentifier(userName));
            if (accessMethod == PgAuthenticationMethod.Md5)
            {
                command.AppendFormat(" WITH PASSWORD '{0}'", password?.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(rolePrivilege))
            {
                command.AppendFormat(" {0}", rolePrivilege);
            }

            DbHelper.DefaultHelper.ExecuteNonQuery(connectionString, CommandType.Text, command.ToString());

            if (RoleIsReadOnly(loginRole))
            {
                GiveRoleReadAccess(userName, connectionString);
            }
        }

        /// <summary>
        /// Adds a normal, non-replication pg_hba.conf entry for the user in this cluster's data
        /// directory.
        /// </summary>
        public void EnsureUserIsListedInHBA(string userName, PgAuthenticationMethod accessMethod)
        {
            EnsureUserIsListedInHbaConfig(DataDirectory, userName, accessMethod, false, null);
        }

        /// <summary>
        /// Checks if the user is listed for replication in the pg_hba.conf and adds an entry if it is missing
        /// </summary>
        /// <param name="userName">User to check for in config</param>
        public void EnsureReplicationUserIsListedInHBA(string userName, PgAuthenticationMethod accessMethod)
        {
            // Delegates to the shared helper with the replication flag set. BackupDatabase calls
            // this for the current Windows user before running pg_basebackup or pg_dump.
            EnsureUserIsListedInHbaConfig(DataDirectory, userName, accessMethod, true, null);
        }

        /// <summary>
        /// The HBA manager is chosen by server version, which defaults to the installed version
        /// when none is passed. Each call in this class passes null.
        /// </summary>
        private static void EnsureUserIsListedInHbaConfig(string dataDirectory, string userName, PgAuthenticationMethod accessMethod, bool forReplication, PgSqlVersion postgreSqlVersion = null)
        {
			postgreSqlVersion = postgreSqlVersion ?? PgSqlSettings.Current.CurrentVersion;

            var hbaConfigManager = HbaConfigurationManager.CreateManager(postgreSqlVersion);
            hbaConfigManager.SetUserAccess(dataDirectory, userName, forReplication, accessMethod);
        }

        public void GiveRoleReadAccess(string userName)
        {
            GiveRoleReadAccess(userName, ConnectionString);
        }

        /// <summary>
        /// For each schema from GetSchemaNames, runs three statements: USAGE on the schema, SELECT
        /// on its existing tables, and a default SELECT on tables created later. Default privileges
        /// cover tables later created by the role that runs this command. A failure stops the loop,
        /// leaving earlier schemas already granted.
        /// </summary>
        private static void GiveRoleReadAccess(string userName, string connectionString)
        {
            string[] schemaNames = GetSchemaNames(connectionString);
            string role = QuoteIdentifier(userName);
            foreach (string schemaName in schemaNames)
            {
                string schema = QuoteIdentifier(schemaName);
                DbHelper.DefaultHelper.ExecuteNonQuery(connectionString, CommandType.Text, "GRANT USAGE ON SCHEMA " + schema + " TO " + role);
                DbHelper.DefaultHelper.ExecuteNonQuery(connectionString, CommandType.Text, "GRANT SELECT ON ALL TABLES IN SCHEMA " + schema + " TO " + role);
                DbHelper.DefaultHelper.ExecuteNonQuery(connectionString, CommandType.Text, "ALTER DEFAULT PRIVILEGES IN SCHEMA " + schema + " GRANT SELECT ON TABLES TO " + role);
            }
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any embedded quote, so ab"c becomes "ab""c".
        /// Quoting also keeps case, which is why role names are lowercased before they reach this.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Case-insensitive match against a fixed list of admin role labels.
        /// </summary>
        public static bool RoleIsAdmin(string role)
        {
            string[] adminRoles = { "admin", "administrator", "all", "superuser" };

            return adminRoles.Contains(role, StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive; the spellings with and without the hyphen both count.
        /// </summary>
        public static bool RoleIsReadOnly(string role)
        {
            string[] readOnlyRoles = { "readonly", "read-only" };
            return readOnlyRoles.Contains(role, StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Builds the attribute clause for CREATE or ALTER ROLE from bit flags. An admin label sets
        /// all five flags, a read-only label sets only LOGIN, and any other value sets none. Each
        /// cleared flag gets a NO prefix, and INHERIT is always present. Examples: "admin" gives
        /// LOGIN INHERIT SUPERUSER CREATEDB CREATEROLE REPLICATION; "readonly" gives LOGIN INHERIT
        /// NOSUPERUSER NOCREATEDB NOCREATEROLE NOREPLICATION; "guest" gives NOLOGIN INHERIT
        /// NOSUPERUSER NOCREATEDB NOCREATEROLE NOREPLICATION.
        /// </summary>
        public static string GetRolePrivilege(string role)
        {
            const int Login = 1;
            const int Superuser = 2;
            const int CreateDb = 4;
            const int CreateRole = 8;
            const int Replication = 16;

            int privileges = 0;

            if (RoleIsAdmin(role))
            {
                privileges |=
                    Login |
                    Superuser |
                    CreateDb |
                    CreateRole |
                    Replication;
            }

            if (RoleIsReadOnly(role))
            {
                privileges |= Login;
            }

            string res = string.Empty;
            if ((privileges & Login) == 0) res += "NO";
            res += "LOGIN INHERIT ";
            if ((privileges & Superuser) == 0) res += "NO";
            res += "SUPERUSER ";
            if ((privileges & CreateDb) == 0) res += "NO";
            res += "CREATEDB ";
            if ((privileges & CreateRole) == 0) res += "NO";
            res += "CREATEROLE ";
            if ((privileges & Replication) == 0) res += "NO";
            res += "REPLICATION";

            return res;
        }

        #endregion

        #region Server management methods

        //added to check and resolve conflict 
        //between HB-270084\NR-432742:Changing Backup Data Path in Main Database Causes Backup Failures.
        //between HB-269980\NR-432718:Changing Backup Data Path in Admin Tool Causes Backup Failures
        private void CheckBackupDirectory()
        {
            // Moves this cluster's backup directory to the default location when the settings
            // report it as not unique for this data directory and no move has been recorded yet,
            // then cleans up old settings. Every exception is swallowed, so a failed move never
            // stops the backup that called this.
            try
            {
                if (IsMain)
                {
                    if (!_offlineSettings.MainBackupMoved && (!_offlineSettings.IsUniqueBackupDirectory(this.DataDirectory)))
                    {
                        MoveBackupDirectory(_offlineSettings.BackupDirectory);
                    }
                }
                else
                {
                    if (!_offlineSettings.LocalBackupMoved && (!_offlineSettings.IsUniqueBackupDirectory(this.DataDirectory)))
                    {
                        MoveBackupDirectory(_offlineSettings.BackupDirectory);
                    }
                }

                _offlineSettings.CleanupOldSettings();
            }
            catch { }
        }

        /// <summary>
        /// Moves only when a default path exists and differs from the current one. The new location
        /// is saved, and the moved flag for this cluster is set, only after MoveFolder returns. A
        /// move that throws therefore leaves the flag clear, and the next backup tries again.
        /// </summary>
        private void MoveBackupDirectory(string dirToMove)
        {
            DirectoryInfo defaultBackupDir = _offlineSettings.FindDefaultBackupPath();
            if (defaultBackupDir != null && defaultBackupDir.FullName != dirToMove)
            {
                MoveFolder(dirToMove, defaultBackupDir.FullName);
                _offlineSettings.SaveBackupLocation(defaultBackupDir.FullName);
                if (IsMain)
                {
                    _offlineSettings.MainBackupMoved = true;
                }
                else
                {
                    _offlineSettings.LocalBackupMoved = true;
                }
            }
        }

        /// <summary>
        /// Recursively copies each file and deletes the original, ignoring failures file by file.
        /// It then moves subfolders the same way and deletes the source folder. File.Copy does not
        /// overwrite and Directory.Delete is not recursive, so any file left behind, such as one
        /// whose name already exists at the destination, makes the final delete throw.
        /// </summary>
        private void MoveFolder(string sourceFolder, string destFolder)
        {
            if (!Directory.Exists(destFolder))
            {
                Directory.CreateDirectory(destFolder);
            }

            string[] files = Directory.GetFiles(sourceFolder);

            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string dest = Path.Combine(destFolder, name);
                try
                {
                    File.Copy(file, dest);
                    File.Delete(file);
                }
                catch { }
            }

            string[] folders = Directory.GetDirectories(sourceFolder);

            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                string dest = Path.Combine(destFolder, name);
                MoveFolder(folder, dest);
            }
            Directory.Delete(sourceFolder);
        }

        /// <summary>
        /// Takes a logical backup inside a serialized operation: first the cluster globals with
        /// pg_dumpall -g, then the data with pg_dump or pg_basebackup, then a Backup record. Both
        /// file names share one UTC timestamp. The operation ends successful only if both tools
        /// exit with zero. Because the flag is set before the record is inserted, a failure while
        /// recording the row still ends the operation as successful.
        /// </summary>
        public void BackupDatabase(bool forcePointInTimeBackup = false)
        {
            CheckBackupDirectory();
            DateTime timestamp = DateTime.UtcNow;

            FileInfo global = new FileInfo(Path.Combine(_offlineSettings.BackupDirectory, Backup.CreateBackupFileName(Backup.BackupGlobalDescription, true, timestamp)));
            FileInfo data = new FileInfo(Path.Combine(_offlineSettings.BackupDirectory, Backup.CreateBackupFileName(ClusterDescription, false, timestamp)));

            // The lock lasts BackupTimeOut, and the monitoring loop below extends it while the
            // data tool is still running.
            var operation = new SerializedDatabaseOperation(PostgreSQLOperations.LogicalBackup, BackupTimeOut, ConnectionString);
            Stopwatch globalBackupStopWatch;
            using (operation)
            {
                // The stopwatch starts before the globals dump, so the time spent there counts
                // toward the first extension threshold.
                globalBackupStopWatch = new Stopwatch();
                globalBackupStopWatch.Start();
                operation.StartOperation();
                string host = Host;
                // Only the data backup uses this normalized host; the globals dump passes Host
                // unchanged.
                if (host == "localhost")
                {
                    host = "127.0.0.1";
                }

                bool globalBackupCopied = false;
                try
                {
                    Process process = null;
                    ProcessStartInfo startInfo = null;

                    // Backup the Globals
                    startInfo = new ProcessStartInfo(Path.Combine(BinDirectory, "pg_dumpall.exe"))
                    {
						WorkingDirectory = global.Directory.FullName,
						Arguments = $"-g -f \"{global.FullName}\" -h {Host} -p {Port} -U {Environment.UserName.ToLower()}",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    Logging.Default.Verbose(string.Format("Backing up PostgreSQL globals."), global.FullName);

                    // The globals dump is awaited without a time limit and without redirecting its
                    // output.
                    process = new Process() { StartInfo = startInfo };
                    process.Start();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Unable to create backup.") { Data = { { "Args", startInfo.Arguments }, { "Return Code", process.ExitCode } } };
                    }

                    // Backup the system data
                    EnsureReplicationUserIsListedInHBA(Environment.UserName.ToLower(), PgAuthenticationMethod.Sspi);
                    // The current Windows user, lowercased, has just been given an SSPI
                    // replication entry in pg_hba.conf, and both data tools connect as that user.
                    // Only this second process redirects standard error.
                    startInfo = new ProcessStartInfo()
                    {
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    // if it's an off day or PITR is disabled, pg_dump, else pg_basebackup
                    bool usePgDump = false;
                    // Example: on day 44 of the year pg_dump runs unless the backup is forced. On
                    // day 45 with point-in-time recovery enabled, pg_basebackup runs. Setting
                    // forcePointInTimeBackup always selects pg_basebackup.
                    if (DateTime.Now.DayOfYear % 2 == 0 || !PgSqlSettings.Current.PointInTimeRecoveryEnabled)
                    {
                        if (!forcePointInTimeBackup)
                        {
                            // pg_dump uses the format of the IP address for 127.0.0.1
                            startInfo.FileName = Path.Combine(BinDirectory, "pg_dump.exe");
							startInfo.WorkingDirectory = data.Directory.FullName;
                            // -Fc writes a custom-format archive of the meltavex database to the
                            // data file.
                            startInfo.Arguments = string.Format(@"-Fc -f ""{0}"" -h {1} -p {2} -U {3} {4}", data.FullName, host, Port, Environment.UserName.ToLower(), "meltavex");
                            Logging.Default.Verbose("Backing up database using pg_dump.", data.FullName);
                            usePgDump = true;
                        }
                    }

                    if (!usePgDump)
                    {
                        // Writes a gzip-compressed tar at level 6 into the data path. -X fetch
                        // collects the WAL needed to make the copy consistent.
                        startInfo.FileName = Path.Combine(BinDirectory, "pg_basebackup.exe");
                        startInfo.WorkingDirectory = data.Directory.FullName;
                        startInfo.Arguments = $"--format=tar --gzip --compress=6 -X fetch -D \"{data.FullName}\" -h {host} -p {Port} -U {Environment.UserName.ToLower()}";
                        Logging.Default.Verbose("Backing up database using pg_basebackup.", data.FullName);
                    }

                    process = new Process() { StartInfo = startInfo };
                    process.Start();

					// Standard error is read in the background, so a full pipe cannot stall the tool and
					// the loop below can extend the operation while the tool runs.
					var stdErr = process.StandardError.ReadToEndAsync();

                    // Monitor the process to extend the operation if necessary.
                    TimeSpan extendBy = BackupTimeOut - TimeSpan.FromHours(1);
                    // Trace with the default 150-minute BackupTimeOut: extendBy is 90 minutes, so
                    // the first wait lasts up to 90 minutes. If the tool is still running, the
                    // elapsed time has reached 90 minutes, so the lock grows by two hours, the
                    // stopwatch restarts and each later wait lasts two hours. Every later pass
                    // through the loop finds two hours elapsed and extends the lock again.
                    bool exited = false;

                    // The script may run to completion while we're sleeping. This time is the unextended time.
                    // WaitForExit will return as soon as the exit has happened though
                    do
                    {
                        // only extend it the first time it hits
                        if (globalBackupStopWatch.Elapsed >= extendBy)
                        {
                            operation.ExtendOperation(TimeSpan.FromHours(2));
                            globalBackupStopWatch.Reset();
                            globalBackupStopWatch.Start();
                            extendBy = TimeSpan.FromHours(2);
                            Logging.Default.Notify("Operation lock extended for backup.");
                        }

                    } while (!(exited = process.WaitForExit((int)extendBy.TotalMilliseconds)));
                    // stdErr.Result waits for the background read, which ends once the process has
                    // closed its standard error.
                    if (process.ExitCode != 0)
                    {
						throw new Exception("Unable to create backup.") { Data = { { "Args", startInfo.Arguments }, { "Return Code", process.ExitCode }, { "Stderr", stdErr.Result } } };
                    }
                    globalBackupCopied = true;

                    // Record
                    Backup backup = new Backup(0, operation.OperationID, null, null, null, null, global.FullName, data.FullName, ConnectionString);
                    // The record links both file paths to this operation's ID.
                    backup.InsertNewBackupRecord();
                }
                finally
                {
                    operation.EndOperation(globalBackupCopied);
                }
            }
        }

        /// <summary>
        /// Perform in-psql vacuum analyze on all user tables, or the tables as specified. Will serialize against other database operations
        /// </summary>
        public void VacuumAnalyze()
        {
            // Standby servers are rejected before the operation lock is taken. Each table from
            // GetAllTables, system catalogs included, is vacuumed on its own new connection, so
            // one failure does not end the run. Failed tables are logged and reported together,
            // with the first exception as the inner exception. The lock length reuses
            // BackupTimeOut.
            if (this.IsInRecovery())
            {
                throw new NotSupportedException("Unable to vacuum a standby server.");
            }

            using (var operation = new SerializedDatabaseOperation(PostgreSQLOperations.VacuumAnalyze, BackupTimeOut, ConnectionString))
            {
                operation.StartOperation();
                var succeeded = false;
                try
                {
                    var allTables = GetAllTables();
                    var failedTables = new List<string>();
                    Exception exception = null;

                    foreach (string table in allTables)
                    {
                        using (var connection = (NpgsqlConnection)DbHelper.DefaultHelper.CreateConnection(ConnectionString))
                        {
                            connection.Open();
                            Logging.Default.Verbose($"Beginning vacuum analyze on table: {table}");

                            try
                            {
                                using (var command = new NpgsqlCommand($"vacuum analyze {table}", connection))
                                {
                                    // The per-table limit is VacuumAnalyzeTimeOut in seconds,
                                    // which is 9000 by default.
                                    command.CommandTimeout = (int)VacuumAnalyzeTimeOut.TotalSeconds;
                                    command.ExecuteScalar();
                                }
                            }
                            catch (Exception exp)
                            {
                                if (exception == null)
                                {
                                    // Add the exception for the first table that failed . Exception for latter tables available in error log
                                    exception = exp;
                                }
                                failedTables.Add(table);
                            }
                        }
                    }

                    // Handle error
                    if (failedTables.Count > 0)
                    {
                        foreach (string table in failedTables)
                        {
                            Logging.Default.Verbose($"vacuum analyze failed on table: {table}");
                        }

                        throw new Exception("Error vacuuming tables.", exception) { Data = { { "Tables", string.Join(",", failedTables) } } };
                    }

                    succeeded = true;
                }
                finally
                {
                    operation.EndOperation(succeeded);
                }
            }
        }

        /// <summary>
        /// Full rebuild over the tables chosen by GetTablesForFullReindex.
        /// </summary>
        public void RebuildIndexes(CancellationToken cancellationToken)
        {
            RebuildIndexes(true, cancellationToken);
        }

        /// <summary>
        /// Perform in-psql reindex on indexes that require it, if there are any. Will serialize against other database operations
        /// </summary>
        /// <param name="cancellationToken"></param>
        public void RebuildIndexesPartial(CancellationToken cancellationToken)
        {
            // Partial rebuild over the tables that the site management helper lists for regular
            // reindexing.
            RebuildIndexes(false, cancellationToken);
        }

        /// <summary>
        /// Runs only on a backup server. It deletes, in parallel, every file without an extension
        /// in the toArchive folder beside the main data directory, and keeps files that have an
        /// extension. Any failure, including a missing folder, is logged and swallowed.
        /// </summary>
        public void DeleteToArchiveFiles()
        {
            try
            {
                if (ProductDataProvider.Current.IsBackupServer())
                {
					var pgSettings = PgSqlSettings.Current;
					// The toArchive folder is taken as a sibling of the Main data directory, found
					// by cutting the path at its last directory separator.
					var parentbackupRoot = pgSettings.GetDataDirectory(true);
                    // Example: a main data path ending in \cluster\main becomes \cluster, and then
                    // \cluster\toArchive.
                    parentbackupRoot = parentbackupRoot.Substring(0, parentbackupRoot.LastIndexOf(Path.DirectorySeparatorChar));
                    parentbackupRoot = Path.Combine(parentbackupRoot, "toArchive");

                    System.Threading.Tasks.Parallel.ForEach(System.IO.Directory.GetFiles(parentbackupRoot), (@file) =>
                    {
                        if (!Path.HasExtension(@file))
                        {
                            System.IO.File.Delete(@file);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Logging.Default.Error("Failed to Delete toArchive files", e);
            }
        }
		// Checks whether the table has had enough deleted and updated tuples to reach the threshold
        private bool HasIndexChangedEnough(string fullTableName, long changeThreshold)
        {
            // Splits "schema.table" at the dot and compares updated plus deleted tuples with the
            // threshold: 49,999 against 50,000 gives false, and 50,000 gives true. A table with no
            // statistics row counts as zero changes.
            var siteManger = new SiteManagementHelper(ConnectionString);
            string[] tableNames = fullTableName.Split('.');

            long tuples = GetTuplesChangedCount(tableNames[0], tableNames[1]);
            if (tuples < changeThreshold)
            {
                return false;
            }
            return true;
        }

        // REINDEX on big tables is longer thus we only want to run it on tables with enough changes
        private string[] GetTablesForFullReindex()
        {
            // Starts from every table. It first drops tables excluded by site settings, logging a
            // warning when such a table has a bloated index. It then drops big tables unless they
            // have both at least TableRowChanges changed tuples and a bloated index. Example with
            // the defaults: a 200,000-row table with 30,000 changed tuples is skipped, while one
            // with 60,000 changed tuples and 70% index bloat is kept. Tables of 100,000 rows or
            // fewer are always kept unless excluded.
            List<string> tablesForReindex = new List<string>();
            var siteManger = new SiteManagementHelper(ConnectionString);
            string[] allTables = GetAllTables();
            string[] tablesExcludedFromReindex = siteManger.GetTablesToExcludeFromReindex();
            string[] bigTables = GetBigTables(BigTableRows);
            string[] tablesWithBloatIndex = GetTablesWithIndexBloat(BloatIndexPercent);

            foreach (var table in allTables)
            {
                //by excluding the table, we never do REINDEX on the table
                if (tablesExcludedFromReindex.Contains(table))
                {
                    // note it in log
                    if (tablesWithBloatIndex.Contains(table))
                    {
                        //we want to note this info in log, NR-432531 adapt partial REINDEX to not reindex large tables with no bloat
                        Logging.Default.Warning(string.Format("Explicitly skipping REINDEX operation for table {0} which has at least one bloated index", table));
                    }
                    continue;
                }
                //the tables(big tables) which are changed frequently and have index with high bloat
                if (bigTables.Contains(table) && (!HasIndexChangedEnough(table, TableRowChanges) || !tablesWithBloatIndex.Contains(table)))
                {
                    continue;
                }
                tablesForReindex.Add(table);
            }

            return tablesForReindex.ToArray();
        }

        /// <summary>
        /// Rejects standby servers and takes the serialized ReIndex or ReIndexPartial lock. It
        /// collects every index of the chosen tables in random order and rebuilds them one at a
        /// time. Failures are collected instead of stopping the run; at the end they are reported
        /// in one exception with the first failure as the inner exception, and the lock ends
        /// unsuccessful.
        /// </summary>
        private void RebuildIndexes(bool isFull, CancellationToken cancellationToken)
        {
            if (this.IsInRecovery())
            {
                throw new NotSupportedException("Unable to rebuild indexes on a standby server.");
            }

            using (var operation = new SerializedDatabaseOperation(isFull ? PostgreSQLOperations.ReIndex : PostgreSQLOperations.ReIndexPartial, BackupTimeOut, ConnectionString))
            {
                operation.StartOperation();
                var succeeded = false;
                try
                {
                    var siteManger = new SiteManagementHelper(ConnectionString);

                    string[] tables;
                    if (isFull)
                    {
                        tables = GetTablesForFullReindex();
                    }
                    else
                    {
                        tables = siteManger.GetTablesForRegularReindex();
                    }

                    var indexes = new List<DbIndex>();
                    // Each index is inserted at a random position below the current count. The
                    // first goes at 0 because Next(0) is 0, and no index is ever appended after
                    // the last one. The shuffle tends to spread the indexes of one table apart.
                    var rnd = new Random();
                    foreach (string table in tables)
                    {
                        foreach (DbIndex index in GetTableIndexes(table))
                        {
                            indexes.Insert(rnd.Next(indexes.Count), index);
                        }
                    }

                    // reindex the indexes
                    var previousIndex = "";
                    var failedIndexes = new List<string>();
                    Exception exception = null;
                    foreach (DbIndex index in indexes)
                    {
                        // Two lookups find the tables that own the current index and the previous
                        // one. A 10-second pause separates consecutive rebuilds on the same table.
                        // previousIndex advances only on success, so after a failure the
                        // comparison is with the last index that succeeded.
                        if (previousIndex.Length > 0 && GetIndexTable(index.FullName) == GetIndexTable(previousIndex))
                        {
                            Logging.Default.Verbose("Sleeping 10 seconds to unlock table briefly between consecutive reindex operations on its indexes");
                            Thread.Sleep(10000);
                        }

                        try
                        {
                            // Plain REINDEX runs below version 12 and for the system schemas;
                            // everything else uses REINDEX CONCURRENTLY. Both calls are
                            // asynchronous but waited on synchronously, so a cancellation surfaces
                            // as an exception here and counts as a failure for that index.
                            if (PgSqlSettings.Current.CurrentVersion < MinVersionForConcurrentReIndex || PgSchemas.Contains(index.SchemaName))
                            {
                                ReIndexAsync(index, cancellationToken).GetAwaiter().GetResult();
                            }
                            else
                            {
                                ReIndexConcurrentlyAsync(index, cancellationToken).GetAwaiter().GetResult();
                            }

                            previousIndex = index.FullName;
                        }
                        catch (Exception exp)
                        {
                            if (exception == null)
                            {
                                // Add the exception for the first table that failed . Exception for latter tables available in error log
                                exception = exp;
                            }
                            failedIndexes.Add(index.FullName);
                        }
                    }

                    // Handle error
                    if (failedIndexes.Count > 0)
                    {
                        foreach (string indexName in failedIndexes)
                        {
                            Logging.Default.Verbose($"REINDEX operation failed on index: ", indexName);
                        }

                        throw new Exception("Error reindexing indexes.", exception) { Data = { { "Indexes", string.Join(",", failedIndexes) } } };
                    }

                    succeeded = true;
                }
                finally
                {
                    operation.EndOperation(succeeded);
                }
            }
        }

        /// <summary>
        /// Uses a dedicated connection for each index with no command timeout. Plain REINDEX locks
        /// the table against writes while it runs.
        /// </summary>
        private async Task ReIndexAsync(DbIndex index, CancellationToken cancellationToken)
        {
            Logging.Default.Verbose($"Beginning REINDEX operation on index: ", index.FullName);
            using (var connection = (NpgsqlConnection)DbHelper.DefaultHelper.CreateConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand($"REINDEX INDEX {index.FullName};", connection))
                {
                    // this can take a long time
                    command.CommandTimeout = 0;
					await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// REINDEX CONCURRENTLY cannot run inside a transaction block, so it runs as a single
        /// statement on its own connection.
        /// </summary>
        private async Task ReIndexConcurrentlyAsync(DbIndex index, CancellationToken cancellationToken)
        {
            Logging.Default.Verbose($"Beginning REINDEX CONCURRENTLY operation on index: ", index.FullName);
            
            using (var connection = (NpgsqlConnection)DbHelper.DefaultHelper.CreateConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand($"REINDEX INDEX CONCURRENTLY {index.FullName};", connection))
                {
                    // this can take a long time
                    command.CommandTimeout = 0;

					await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Copies the archiver from beside this assembly into the system directory when it is
        /// missing there or has a lower file version. File.Copy without overwrite throws when the
        /// target exists, so an older installed copy is always replaced through the catch branch:
        /// any previous .old file is removed, the current file is renamed to .old, and the new file
        /// is copied. The bare file name is returned either way, including when the source file is
        /// absent.
        /// </summary>
        public static string InstallWalArchiver()
        {
			// Install the latest version of the wal archiver
			var installedWalArchiverPath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName, _WalArchiverFile);
			if (File.Exists(installedWalArchiverPath))
			{
				var walArchiverPath = WalArchiverPath;
				if (File.Exists(walArchiverPath))
				{
					// new Version throws if either file's FileVersion cannot be parsed.
					Version walArchiverVersion = new Version(FileVersionInfo.GetVersionInfo(walArchiverPath).FileVersion);
					Version installedWalArchiverVersion = new Version(FileVersionInfo.GetVersionInfo(installedWalArchiverPath).FileVersion);
					if (walArchiverVersion < installedWalArchiverVersion)
					{
						try
						{
							File.Copy(installedWalArchiverPath, walArchiverPath);
						}
						catch (Exception)
						{
							string oldPath = walArchiverPath + ".old";
							if (File.Exists(oldPath))
							{
								File.Delete(oldPath);
							}
							File.Move(walArchiverPath, oldPath);
							File.Copy(installedWalArchiverPath, walArchiverPath);
						}
					}
				}
				else
				{
					File.Copy(installedWalArchiverPath, walArchiverPath);
				}
			}
			return _WalArchiverFile;
		}

        /// <summary>
        /// Loads postgresql.conf from the data directory and writes the archive settings. For main
        /// it sets archive_mode on, an archive_command that runs the archiver on %p, and
        /// archive_timeout of 21600 seconds; for local it sets archive_mode off. Any exception,
        /// including a missing file, is swallowed. PostgreSQL reads these values on reload or
        /// restart, and archive_mode needs a restart.
        /// </summary>
        public void UpdateConfiguration()
        {
            string configPath = System.IO.Path.Combine(GetDataDirectory().FullName, "postgresql.conf");
            try
            {
                var configHelper = new Meltavex.PostgreSql.InstallationSupport.ConfigurationHelper();
                configHelper.Load(configPath);

                // Despite its name, the helper overwrites an existing value as well as adding a
                // missing one, and tags either case with the same default label.
                Action<string, string> SetValueIfNotSet = (settingName, settingValue) => 
                { 
                    ConfigurationProperty setting = configHelper.GetProperty(settingName);
                    if (setting == null)
                    {
                        setting = new ConfigurationProperty(settingName, settingValue, 
                            "New setting introduced by Meltavex", "Meltavex Default Value");
                        configHelper.AddProperty(setting);
                    }
                    else
                    {
                        setting.SetValue(settingValue, "Meltavex Default Value");
                    }
                };

                if (IsMain)
                {
                    SetValueIfNotSet.Invoke("archive_mode", "on");
                    SetValueIfNotSet.Invoke("archive_command", "'" + _WalArchiverFile + " %p'");
                    // every 6 hours, if we have no new activity
                    SetValueIfNotSet.Invoke("archive_timeout", "21600");
                }
                else
                {
                    SetValueIfNotSet.Invoke("archive_mode", "off");
                }

                configHelper.Save();
            }
            catch { }
        }

        /// <summary>
        /// Only the main cluster archives WAL, so only main installs the archiver; both clusters
        /// have their configuration updated.
        /// </summary>
        public void SetupWalArchiving()
        {
            if (IsMain)
            {
                InstallWalArchiver();
            }
            UpdateConfiguration();
        }

        /// <summary>
        /// Clears read-only flags and deletes files, recursing into subfolders, and ignores any
        /// file or subfolder that fails. The folder itself is deleted only when requested, and that
        /// delete throws if anything was left.
        /// </summary>
        private static void ClearFolder(string folderName, bool deleteFolder)
        {
            DirectoryInfo dir = new DirectoryInfo(folderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                try
                {
                    fi.IsReadOnly = false;
                    fi.Delete();
                }
                catch { }
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                try
                {
                    ClearFolder(di.FullName, true);
                }
                catch { }
            }

            if (deleteFolder)
            {
                dir.Delete();
            }
        }

        /// <summary>
        /// Returns the names, not the full paths, of subfolders ending in .pgr, sorted in
        /// descending string order, so names that sort by date put the newest first. Throws
        /// ApplicationException with the directory in Data when there are none.
        /// </summary>
        public static string[] GetRecoveryDirectories(string backupDirectory)
        {
            DirectoryInfo backupDir = new DirectoryInfo(backupDirectory);
            List<string> folders = new List<string>();

            foreach (DirectoryInfo di in backupDir.GetDirectories())
            {
                if (di.FullName.EndsWith(".pgr"))
                {
                    folders.Add(di.Name);
                }
            }

            if (folders.Count > 0)
            {
                folders.Sort();
                folders.Reverse();
            }
            else
            {
                throw new ApplicationException("No backups found.") { Data = { { "Backup Directory", backupDirectory } } };
            }

            return folders.ToArray();
        }

        /// <summary>
        /// The buffer holds the long length plus one. If the call fails and returns 0, the input
        /// path comes back unchanged.
        /// </summary>
        public static string GetShortPathName(string longPath)
        {
            StringBuilder builder = new StringBuilder(longPath.Length + 1);

            if (GetShortPathName(longPath, builder, builder.Capacity) == 0)
            {
                return longPath;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Stops the service if it is running, without the safe flag, so a stuck stop falls back to
        /// an immediate pg_ctl shutdown. It then runs the static recovery on this cluster's data
        /// and backup directories and restarts the service. A failed restart is wrapped in a new
        /// exception, while a failed recovery propagates and leaves the service stopped.
        /// </summary>
        public void InitiateRecovery(string decompressUtility, string baseBackupFolder)
        {
            DirectoryInfo dataDirectory = GetDataDirectory();
            string backupDirectory = _offlineSettings.BackupDirectory;

            if (IsRunning())
            {
                Trace.WriteLine("DBRecovery: Shutting down Postgres");
                ShutdownPostgreSQL(false);
            }

            InitiateRecovery(decompressUtility, dataDirectory, backupDirectory, baseBackupFolder);

            try
            {
                Trace.WriteLine("DBRecovery: Starting up Postgres");
                StartPostgreSQL();
            }
            catch (Exception e)
            {
                throw new Exception("Unable to restart DB service. ", e);
            }
        }

        /// <summary>
        /// Prepares a point-in-time recovery from a base backup folder. The current data directory
        /// is moved aside to tempData, the first .gz file in the backup folder is extracted into a
        /// fresh data directory, and its WAL folder is emptied and refilled with recent WAL files.
        /// A restore script and restore_command are then written so PostgreSQL replays archived WAL
        /// on its next start, and tempData is deleted at the end. The decompress utility must
        /// exist, otherwise the method throws before anything changes.
        /// </summary>
        public static void InitiateRecovery(string decompressUtility, DirectoryInfo dataDirectory, string backupDirectory, string baseBackupFolder)
        {
            string tempFolder = Path.Combine(dataDirectory.Parent.FullName, "tempData");
            Logging.Default.Verbose($"Using decompress utility {decompressUtility}. ");
            if (!File.Exists(decompressUtility))
            {
                throw new Exception("Decompress utility not found: " + decompressUtility);
            }

            // First find the backup file we will be recovering from, and use
            // it's date to decide which WAL files are needed from archive
            DateTime onOrAfter = DateTime.UtcNow;
            // Stays at the current time only when no .gz file is found, and in that case the
            // missing backup file makes the method throw below.
            string backupFolder = Path.Combine(backupDirectory, baseBackupFolder);
            string backupFile = "";
            DirectoryInfo backupInfo = new DirectoryInfo(backupFolder);
            // Only the first .gz in listing order is used, and its creation time becomes the basis
            // for the WAL cutoff.
            foreach (FileInfo fi in backupInfo.GetFiles())
            {
                if (fi.FullName.EndsWith(".gz"))
                {
                    backupFile = fi.FullName;
                    onOrAfter = fi.CreationTimeUtc - TimeSpan.FromHours(6); // Wal archive files may be created late and the timestamps may be reset, so give some leeway
                    break;
                }
            }

            if (!File.Exists(backupFile))
            {
                throw new Exception("Backup file not found: " + backupFile);
            }

            // 1. Shut down PostgreSQL
            // 2. Move all files in the data folder to a temp folder
            // Create temp data folder
            Logging.Default.Verbose("Step 1 of 6: Move all files in the data folder to a temp folder");
            try
            {
                // An old tempData is cleared first because Directory.Move fails when the target
                // already exists.
                if (Directory.Exists(tempFolder))
                {
                    ClearFolder(tempFolder, true);
                }
                if (Directory.Exists(dataDirectory.FullName))
                {
                    // Move existing data files to a temp folder (so we can keep some things like pg_xlog)
                    Directory.Move(dataDirectory.FullName, tempFolder);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Unable to save " + dataDirectory.FullName + " " + e.Message, e);
            }
            if (Directory.Exists(dataDirectory.FullName))
            {
                ClearFolder(dataDirectory.FullName, true);
            }

            // 3. Restore files from the base backup folder to a new data folder
            Logging.Default.Verbose("Step 2 of 6: Restore files from the base backup folder to a new data folder");
            if (!Directory.Exists(dataDirectory.FullName))
            {
                Directory.CreateDirectory(dataDirectory.FullName);
            }

            // base.tar.gz
            string arguments = String.Format(
                    @"""""{0}"" x {1} -so | ""{0}"" x -aoa -si -ttar -o{2} && exit""",
                    decompressUtility, backupFile, dataDirectory.FullName);
            Logging.Default.Verbose($"Command = {arguments}");
            // The utility runs twice in one cmd.exe pipeline. The first call writes the
            // decompressed gzip content to standard output, and the second reads it as a tar from
            // standard input and overwrites into the data directory. /k keeps the shell open, so
            // the trailing && exit closes it only after extraction succeeded.
            ProcessStartInfo startInfo = new ProcessStartInfo("Cmd.exe")
            {
                Arguments = "/k " + arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Logging.Default.Verbose(string.Format("Restoring file system backup from {0}", backupFile));
            using (Process p = new Process() { StartInfo = startInfo })
            {
                p.Start();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new ApplicationException("Unable to restore base backup.") { Data = { { "Args", startInfo.Arguments }, { "Return Code", p.ExitCode } } };
                }
            }

            // 4. Remove any files from the pg_xlog folder in the new data folder
            Logging.Default.Verbose("Step 3 of 6: Remove any files from the pg_xlog folder in the new data folder and any postmaster.pid file");
			var pgSettings = PgSqlSettings.Current;
			// Version 10 renamed pg_xlog to pg_wal, so the folder name follows the installed major
			// version.
			string walDirectoryName = pgSettings.CurrentVersion.Major < 10 ? "pg_xlog" : "pg_wal";
            DirectoryInfo walDir = new DirectoryInfo(Path.Combine(dataDirectory.FullName, walDirectoryName));

            // If the backup lacks the WAL folder, the new directory is discarded and tempData is
            // moved back, restoring the data from before the recovery before the method throws.
            if (!Directory.Exists(walDir.FullName))
            {
                // Base backup does not have any WAL files! must restore an original backup from a previous installation.
                ClearFolder(dataDirectory.FullName, true);
                if (Directory.Exists(tempFolder))
                {
                    Directory.Move(tempFolder, dataDirectory.FullName);
                }
                throw new ApplicationException("The base backup is not valid. It does not contain a " + walDirectoryName + " directory.") { Data = { { "File", backupFile } } };
            }

            // WAL segments that came inside the base backup are deleted, so only files copied
            // below, or fetched later by restore_command, are replayed.
            FileInfo[] files = walDir.GetFiles();
            if (files.Count() > 0)
            {
                Logging.Default.Verbose(string.Format("DBRecovery: Removing {0} xlog files.", files.Count()));
            }
            foreach (FileInfo fi in files)
            {
                fi.Delete();
            }

            // A leftover postmaster.pid would make the server treat the directory as already in
            // use by another instance.
            string postmasterPid = Path.Combine(dataDirectory.FullName, "postmaster.pid");
            if (File.Exists(postmasterPid))
            {
                Logging.Default.Verbose("DBRecovery: Deleting postmaster.pid file");
                File.Delete(postmasterPid);
            }

            // 5. Copy any unarchived WAL files into the pg_xlog folder if they exist
            Logging.Default.Verbose("Step 4 of 6: Copy any unarchived WAL files into the " + walDirectoryName + " folder if they exist");
            // Unarchived WAL comes first from the WAL folder of the old data directory, then from
            // toArchive beside the data directory. Only files at or after the cutoff are copied.
            CopyWalFiles(onOrAfter, Path.Combine(tempFolder, walDirectoryName), walDir.FullName);
            CopyWalFiles(onOrAfter, Path.Combine(dataDirectory.Parent.FullName, "toArchive"), walDir.FullName);

            // 6. Create a recovery batch script, create a recovery.conf file in the data folder and insert the restore_command script to automatically restore any wal archive files
            Logging.Default.Verbose("Step 5 of 6: Create a batch file and a recovery.conf file in the data folder and insert the restore_command.");
            string recoveryFileName = Path.Combine(dataDirectory.FullName, "recovery.bat");
            string walFilesFolder = GetShortPathName(Path.Combine(backupDirectory, @"WalFiles")); // The 8.3 style name is required in the script
            // The script line decompresses %1.gz from WalFiles into the WAL folder only when that
            // segment is not already there, so segments copied above take precedence. %1 receives
            // the file name that PostgreSQL substitutes for %f.
            string decompressOneFile = String.Format(@"IF NOT EXIST {2}/%1 ""{0}"" e {1}/%1.gz -y -o{2}", decompressUtility, walFilesFolder, walDir.FullName);
            if (File.Exists(recoveryFileName))
            {
                Logging.Default.Verbose("DBRecovery: Cleaning up recovery.bat file");
                File.Delete(recoveryFileName);
            }

            File.AppendAllText(recoveryFileName, decompressOneFile + System.Environment.NewLine);

            // restore_command is written as the single-quoted value '<script> %f', and PostgreSQL
            // puts the wanted segment name in place of %f.
            string recoveryCommand = string.Format(@"'{0} %f'", recoveryFileName);

            // Replace all backslashes with forward slashes so recovery batch does not fail.
            recoveryCommand = recoveryCommand.Replace("\\", "/");

            SetupRecoveryCommand(dataDirectory, recoveryCommand);

            // Delete the recovery.done file in case it's present from a previous recovery. This is possible if we abort a recovery
            string doneFile = Path.Combine(dataDirectory.FullName, "recovery.done");
            if (File.Exists(doneFile))
            {
                Logging.Default.Verbose("DBRecovery: Cleaning up recovery.done file");
                File.Delete(doneFile);
            }

            // clean up tempFolder
            Logging.Default.Verbose("Step 6 of 6: Recovery is completed, delete the temp directory");
            if (Directory.Exists(tempFolder))
            {
                ClearFolder(tempFolder, true);
            }

            // The final listing only logs how many segments are ready and the newest write time
            // among them.
            files = walDir.GetFiles();
            if (files.Count() > 0)
            {
                DateTime newest = DateTime.MinValue;
                foreach (FileInfo fi in files)
                {
                    if (fi.LastWriteTime > newest)
                    {
                        newest = fi.LastWriteTime;
                    }
                }
                Logging.Default.Verbose(string.Format("Found {0} xlog files available for playback. (Newest {1})", files.Count(), newest.ToString()));
            }
        }

        /// <summary>
        /// Version 12 and later keep restore_command in postgresql.conf and enter recovery when
        /// recovery.signal exists. A standby.signal would start a standby instead, so it is
        /// removed. Earlier versions read restore_command from a newly created recovery.conf.
        /// </summary>
        private static void SetupRecoveryCommand(DirectoryInfo dataDirectory, string recoveryCommand)
        {
            var pgSettings = PgSqlSettings.Current;
            // After v 12.6, when the activation of the recovery process is made through standby.signal and recovery.signal files,
            // restore_command settings is as same as postgresql.conf
            var PgSqlVersion12 = new PgSqlVersion(12, 0);
            if (pgSettings.CurrentVersion >= PgSqlVersion12)
            {
                var configurationManager = new global::PostgreSql.Configuration.ConfigurationFileManager(PgSqlSettings.Current.CurrentVersion);
                //To set restore_command in postgresql.conf file
                var postgresqlConfPath = Path.Combine(dataDirectory.FullName, "postgresql.conf");
                configurationManager.SetRestoreCommand(recoveryCommand, postgresqlConfPath);

                // To be sure that no standby.signal file exist which could cause the service not to start at
                // recovery mode
                var signalFilePath = Path.Combine(dataDirectory.FullName, "standby.signal");
                if (File.Exists(signalFilePath))
                {
                    Logging.Default.Verbose("DBRecovery: Deleting standby.signal file");
                    File.Delete(signalFilePath);
                }

                // Creat recovery.signal file after deleting if a file exists
                signalFilePath = Path.Combine(dataDirectory.FullName, "recovery.signal");
                if (!File.Exists(signalFilePath))
                {
                    Logging.Default.Verbose("DBRecovery: Creating recovery.signal file to begin recovery");
                    File.Create(signalFilePath).Dispose();
                }
            }
            else
            {
                string recoveryConfFile = Path.Combine(dataDirectory.FullName, "recovery.conf");
                if (File.Exists(recoveryConfFile))
                {
                    Logging.Default.Verbose("DBRecovery: Cleaning up recovery.conf file");
                    File.Delete(recoveryConfFile);
                }

                // Add a recovery.conf file in the data directory

                Logging.Default.Verbose("DBRecovery: Creating recovery configuration file");
                CreateRecoveryConfigurationFile(recoveryCommand, recoveryConfFile);
            }
        }

        /// <summary>
        /// Copies the files whose UTC creation time or write time is at or after the cutoff, and
        /// does so only when both folders exist. File.CopyTo does not overwrite and every exception
        /// is swallowed, so copying from that source stops at the first file that fails.
        /// </summary>
        private static void CopyWalFiles(DateTime timeStamp, string sourceDir, string targetDir)
        {
            if (Directory.Exists(sourceDir) && Directory.Exists(targetDir))
            {
                try
                {
                    DirectoryInfo uploadedDir = new DirectoryInfo(sourceDir);
                    DirectoryInfo newDir = new DirectoryInfo(targetDir);

                    FileInfo[] files = uploadedDir.GetFiles();

                    int count = 0;

                    foreach (FileInfo file in files)
                    {
                        if (file.CreationTimeUtc >= timeStamp || file.LastWriteTime >= timeStamp)
                        {
                            string newFileName = Path.Combine(newDir.FullName, file.Name);
                            file.CopyTo(newFileName);
                            count++;
                        }
                    }

                    if (count > 0)
                    {
                        Logging.Default.Verbose(string.Format("DBRecovery: Copied {0} xlog files from {1}.", count, sourceDir));
                    }

                }
                catch { }
            }
        }

        #endregion

        #region Replication

        /// <summary>
        /// Turns the main cluster into a streaming replica of the given master. The guards run
        /// first: the static switch, main cluster only, at most two successful initializations per
        /// 24 hours in this process, and the same feature version as the server behind the default
        /// connection source. It then stops the service, stages standby configuration, and fetches
        /// a base backup unless restore.state is under two hours old. Finally it restores the saved
        /// config files, installs the standby file, starts the service and polls until the master
        /// lists this machine as a replication client.
        /// </summary>
        public void InitializeReplication(string masterIPAddress, int masterPort)
        {
            if (PreventReplicationInitialization)
            {
                throw new NotSupportedException("Initialization of replication is currently not allowed.");
            }
            if (!IsMain)
            {
                throw new NotSupportedException("Local cluster's cannot participate in replication");
            }

            // Example: two successes in the last 24 hours make a third attempt throw; once one of
            // them is more than a day old, another attempt is allowed.
            if (_ReplicationInitializations.Count(r => r > DateTime.UtcNow - TimeSpan.FromDays(1)) >= 2)
            {
                Logging.Default.Error("Database replication will not stay running, it has been re-initialzed the maximum allowed attempts in a 24 hour period.");
                throw new NotSupportedException("Replication cannot be initialized more than two times in a 24 hour period, unless this application is restarted.");
            }

            #region Prep

            Logging.Default.Notify("Initializing replication.");

			Logging.Default.Verbose($"Verifying the master's PostgreSql major version is the same as current machine's one.");
            // The version comes from the default connection string, not from masterIPAddress.
            var masterSqlVersion = new PgSqlVersion((string)DbHelper.DefaultHelper.ExecuteScalar(DbHelper.DefaultConnectionStringSource.GetConnectionString(false), CommandType.Text, "SHOW server_version"));
			if (masterSqlVersion.FeatureVersion != PgSqlSettings.Current.CurrentVersion.FeatureVersion)
			{
				throw new NotSupportedException("Replication cannot be initialized at this time because the master's major version differs from a current machine's one.") { Data = { { "Master PostgreSql Version", masterSqlVersion.ToString() }, { "Current Machine PostgreSql Version", PgSqlSettings.Current.CurrentVersion.ToString() } } };
			}

			if (IsRunning())
            {
                ShutdownPostgreSQL(false);
                Logging.Default.Verbose("Shut down " + GetServiceName());
            }

            DirectoryInfo dataDirectory = GetDataDirectory();

            FileInfo restoreState = new FileInfo(Path.Combine(dataDirectory.FullName, RestoreStateFileName));

            bool restoreBackup = true;

            // Staging runs before the restore-state check, so the files in backup_settings are
            // rewritten on every attempt.
            PrepRecoveryConfiguration(masterIPAddress, masterPort, dataDirectory);

            // If restore state was created in the last 2 hours, then no restore is needed.
            if (restoreState.Exists && restoreState.LastWriteTimeUtc > DateTime.UtcNow - TimeSpan.FromHours(2))
            {
                restoreBackup = false;
                Logging.Default.Verbose("We have tried to restore within the last 2 hours.");
            }

            #endregion

            #region upload the database

            if (restoreBackup)
            {
				#region backup config and hba files

                FileInfo configBackup = new FileInfo(Path.Combine(dataDirectory.Parent.FullName, "postgresql.conf"));
                FileInfo configNew = new FileInfo(Path.Combine(dataDirectory.FullName, "postgresql.conf"));
                FileInfo hbaBackup = new FileInfo(Path.Combine(dataDirectory.Parent.FullName, "pg_hba.conf"));
                FileInfo hbaNew = new FileInfo(Path.Combine(dataDirectory.FullName, "pg_hba.conf"));

                // The saved copies beside the data directory are made only when none exists yet. A
                // copy from an earlier attempt therefore wins over the current files and is the
                // one restored after the base backup.
                if (!configBackup.Exists && configNew.Exists)
                {
                    configNew.CopyTo(configBackup.FullName);
                }
                if (!hbaBackup.Exists && hbaNew.Exists)
                {
                    hbaNew.CopyTo(hbaBackup.FullName);
                }

                configBackup.Refresh();
                if (!configBackup.Exists)
                {
                    Logging.Default.Verbose("Could not backup the postgresql.conf file.");
                }

                hbaBackup.Refresh();
                if (!hbaBackup.Exists)
                {
                    Logging.Default.Verbose("Could not backup the pg_hba.conf file.");
                }

				#endregion

                Logging.Default.Verbose("Verifying the master is available.", masterIPAddress);
                // The master must not be in recovery. If the master cannot be reached, this check
                // throws instead of returning false.
                if (IsInRecovery(masterIPAddress, masterPort))
                {
                    throw new NotSupportedException("Replication cannot be initialized at this time because the master is in recovery.") { Data = { { "Master", masterIPAddress } } };
                }

                #region upload data file

                // Pre 10.5 recommends deleting the data folder prior to executing pg_basebackup
                if (dataDirectory.Exists)
                {
                    // Everything inside the data directory is deleted, but the directory itself
                    // stays as the pg_basebackup target.
                    foreach (var dir in dataDirectory.GetDirectories())
                    {
                        dir.Delete(true);
                    }

                    foreach (var file in dataDirectory.GetFiles())
                    {
                        file.Delete();
                    }
                }

                // Runs as the lowercased Windows user with no time limit; -X fetch includes the
                // WAL needed for a consistent copy.
                var startInfo = new ProcessStartInfo(Path.Combine(BinDirectory, "pg_basebackup.exe"))
                {
                    WorkingDirectory = BinDirectory,
                    Arguments = $"-D \"{dataDirectory}\" -X fetch -h {masterIPAddress} -p {masterPort} -U {Environment.UserName.ToLower()}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Logging.Default.Notify($"Initializing PostgreSQL base backup from {masterIPAddress}:{masterPort}");
                using (var p = new Process() { StartInfo = startInfo })
                {
                    p.Start();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        // NOTE: Don't log control characters as Splunk gets nervous and refuses to accept the logs.
                        throw new ApplicationException("Unable to retrieve PostgreSQL base backup.") { Data = { { "Args", startInfo.Arguments }, { "Return Code", p.ExitCode } } };
                    }
                }

                #endregion

                Logging.Default.Verbose("Pg base backup is complete.");
                // Written only after pg_basebackup has succeeded, so a retry within two hours can
                // skip the download.
                using (File.Create(restoreState.FullName)) { }

                #region restore conf/hba

				// Notice: This happens because the base backup overwrites the local pg_hba.conf and postgresql, causing us to work with blank configs for pg_hba,
				// but maintaining the full config file. This appears to be an issue with the base backup.  Because the backup has overwritten the pg_hba (and
				// maybe this is a bug in pg_backup),  we will keep the config we originally had after the base back up. this was copied to this location above
                configBackup.Refresh();
                if (configBackup.Exists)
                {
                    Logging.Default.Verbose("Ready to restore " + configBackup.FullName);
                    File.Delete(configNew.FullName);
                    configBackup.CopyTo(configNew.FullName);
                }

                hbaBackup.Refresh();
                if (hbaBackup.Exists)
                {
                    Logging.Default.Verbose("Ready to restore " + hbaBackup.FullName);
                    File.Delete(hbaNew.FullName);
                    hbaBackup.CopyTo(hbaNew.FullName);
                }
                Logging.Default.Verbose("Restored the hba and config files.");

                #endregion
            }
            #endregion

            // On version 12 and later, primary_conninfo lives in postgresql.conf. That file may
            // just have been replaced by the saved copy, so the value is written again here.
            if (PgSqlSettings.Current.CurrentVersion >= new PgSqlVersion(12, 0))
            {
                var configurationManager = new global::PostgreSql.Configuration.ConfigurationFileManager(PgSqlSettings.Current.CurrentVersion);

                string postgresqlConfPath = Path.Combine(dataDirectory.FullName, "postgresql.conf");
                configurationManager.SetPrimaryConnectionInfo(masterIPAddress, masterPort, postgresqlConfPath);
                Logging.Default.Verbose("Updated primary connection info in postgresql.conf file.");
            }

            // Old-style recovery files are removed so the file installed next lands in an empty
            // slot, because the File.Copy there does not overwrite.
            string[] filesToRemove = new[]
            {
                // things to be removed
                Path.Combine(dataDirectory.FullName, "recovery.conf"),
                Path.Combine(dataDirectory.FullName, "recovery.done")
            };
            foreach (var file in filesToRemove)
            {
                ForceFileDelete(file);
            }

            InstallReplicationConfigFiles(masterIPAddress, masterPort, dataDirectory);

            // WaitForStatus throws System.ServiceProcess.TimeoutException if the service is not
            // running within five minutes.
            ServiceController controller = new ServiceController(GetServiceName());
            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));
            Logging.Default.Verbose("Started PostgreSQL Main.");

            // Polls every 1.5 seconds, and the 61st failed check throws, about 90 seconds plus
            // query time. The attempt is recorded in _ReplicationInitializations only after
            // replication has been seen.
            Stopwatch watch = new Stopwatch();
            watch.Start();
            int count = 0;
            while (!IsActivelyReplicating(masterIPAddress, masterPort))
            {
                Logging.Default.Verbose("Waiting for replication to begin.");
                count++;
                Thread.Sleep(1500);
                if (count > 60)
                {
                    throw new System.TimeoutException("Replication did not start in the time alloted.") { Data = { { "Seconds", watch.Elapsed.TotalSeconds.ToString() } } };
                }
            }

            _ReplicationInitializations.Add(DateTime.UtcNow);
            Logging.Default.Notify("Replication has started, it may take a few moments before the database ready however.");
        }

        /// <summary>
        /// Lists only base tables in the given schema, not views.
        /// </summary>
        public string[] GetTableNames(string schema)
        {
            string query = "SELECT table_name FROM INFORMATION_SCHEMA.TABLES WHERE table_schema = :prm_schema AND table_type = 'BASE TABLE'";
            List<string> tableNames = new List<string>();
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query, new[] { new NpgsqlParameter("prm_schema", schema) }))
            {
                while (reader.Read())
                {
                    tableNames.Add(reader.GetString(0));
                }
            }
            return tableNames.ToArray();
        }

        /// <summary>
        /// Runs only on a main cluster that is not in recovery. Each file in toArchive beside the
        /// data directory is gzip-compressed into WalFiles under the backup directory with .gz
        /// appended, overwriting any existing file of that name, and the original is then deleted.
        /// The source is opened with ReadWrite sharing so a file still held open elsewhere can be
        /// read. A file that fails is logged and left for the next run.
        /// </summary>
        public void TransferBackupWalFiles()
        {
            if (!IsMain || this.IsInRecovery())
            {
                // Only the working database should be executing this code
                return;
            }

            string walfileDir = Path.Combine(Directory.GetParent(GetDataDirectory().FullName).FullName, "toArchive");

            if (Directory.Exists(walfileDir))
            {
                string[] files = Directory.GetFiles(walfileDir);

                if (files.Count() > 0)
                {
                    string backupDirectoryForWalFiles = Path.Combine(_offlineSettings.BackupDirectory, "WalFiles");
                    if (!Directory.Exists(backupDirectoryForWalFiles))
                    {
                        Directory.CreateDirectory(backupDirectoryForWalFiles);
                    }

                    foreach (string fileName in files)
                    {
                        try
                        {
                            string backupFilePath = Path.GetFileName(fileName) + ".gz";
                            using (FileStream outputStream = new FileStream(Path.Combine(backupDirectoryForWalFiles, backupFilePath), FileMode.Create, FileAccess.Write))
                            {
                                using (GZipStream gzip = new GZipStream(outputStream, CompressionMode.Compress))
                                {
                                    // Copy the file allowing us to share the file with other processes and write to the output stream
                                    using (FileStream walFile = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        walFile.CopyTo(gzip);
                                    }
                                }
                            }
                            File.Delete(fileName);
                        }
                        catch (Exception)
                        {
                            Logging.Default.Verbose($"Unable to transfer WAL file {fileName}.");
                        }
                    }
                }
            }
        }

        #endregion		

        #region Various Cleanup Jobs

        /// <summary>
        /// Prunes backups in two passes. First, for backup records started more than eight days
        /// ago, it deletes the files of any backup with no start time or older than the first day
        /// of the month three months back, and thins newer ones to one per calendar month. Then it
        /// deletes backup-named files on disk dated before that cutoff, keeps only the two newest
        /// .pgr recovery folders, and removes WalFiles entries older than the second newest folder.
        /// Failures on single items are gathered into one AggregateException at the end.
        /// </summary>
        public void DeleteOldBackups()
        {
            // remove backups from the DB
            BackupFilter filter = new BackupFilter(); // these backups are not part of a database operation
            filter.BackupStartMaxUTC = DateTime.Now.AddDays(-8).ToUniversalTime();  // 1 backup per week, for now.
            filter.OrderByMyRecentStartDate = false;
            DateTime minDate = DateTime.Now.AddMonths(-3);  // Keep backups for latest three months
            // Example: on the 17th, Day is 17, and adding -16 days moves the date to the 1st of
            // that month while keeping the time of day.
            minDate = minDate.AddDays((double)(minDate.Day * -1 + 1));  // Set to the first of the month for easy comparison below

            var backups = Backup.GetBackups(filter, ConnectionString);
            if (backups != null && backups.Count() > 0)
            {
                DateTime lastDate = DateTime.MinValue;
                foreach (Backup backup in backups)
                {
                    if (!backup.BackupStartUtc.HasValue || backup.BackupStartUtc.Value < minDate)
                    {
                        DeleteBackup(backup);
                        continue;
                    }

                    // When records arrive oldest first, this keeps the first backup of each month
                    // inside the window. Example: for backups on the 3rd, 10th and 17th of one
                    // month, the 3rd is kept, while the 10th and 17th share its month and are
                    // deleted. lastDate starts at MinValue, so the first backup inside the window
                    // is always kept.
                    if (lastDate >= minDate) // Only delete extra backups from the last three months
                    {
                        if (lastDate >= backup.BackupStartUtc.Value || (lastDate.Month == backup.BackupStartUtc.Value.Month && lastDate.Year == backup.BackupStartUtc.Value.Year))
                        {
                            DeleteBackup(backup);
                            continue;
                        }
                    }
                    lastDate = backup.BackupStartUtc.Value;
                }

            }

            // remove backups from disk if they are still there
            if (!Directory.Exists(_offlineSettings.BackupDirectory))
            {
                Logging.Default.Verbose("No backup directory found " + _offlineSettings.BackupDirectory + ".");
                return;
            }
            List<Exception> errors = new List<Exception>();
            string[] backupFiles = Directory.GetFiles(_offlineSettings.BackupDirectory);
            foreach (string file in backupFiles)
            {
                try
                {
                    if (Backup.IsBackupFile(new FileInfo(file)))
                    {
                        if (Backup.GetBackupFileDate(file) < minDate)
                        {
                            File.Delete(file);
                        }
                    }
                }
                catch (Exception e)
                {
                    e.Data["file"] = file;
                    errors.Add(e);
                }
            }

            // Recovery folders and old WAL files are pruned only when more than two .pgr folders
            // exist.
            string[] recoveryFolders = Directory.GetDirectories(_offlineSettings.BackupDirectory, "*.pgr");

            if (recoveryFolders.Count() > 2)
            {
                string newestRecoveryDirectory = "";
                string secondNewestRecoveryDirectory = "";
                DateTime newestRecovery = DateTime.MinValue;
                DateTime secondNewestRecovery = DateTime.MinValue;

                // One pass tracks the two newest folders by local creation time. The older of the
                // pair sets the cutoff for the WAL files below.
                foreach (string recoveryDir in recoveryFolders)
                {
                    DirectoryInfo info = new DirectoryInfo(recoveryDir);
                    if (info.CreationTime > newestRecovery)
                    {
                        secondNewestRecovery = newestRecovery;
                        secondNewestRecoveryDirectory = newestRecoveryDirectory;

                        newestRecovery = info.CreationTime;
                        newestRecoveryDirectory = recoveryDir;
                    }
                    else if (info.CreationTime > secondNewestRecovery)
                    {
                        secondNewestRecovery = info.CreationTime;
                        secondNewestRecoveryDirectory = recoveryDir;
                    }
                }

                foreach (string recoveryDir in recoveryFolders)
                {
                    try
                    {
                        if (recoveryDir != newestRecoveryDirectory && recoveryDir != secondNewestRecoveryDirectory)
                        {
                            DeleteBackupDirectory(recoveryDir);
                        }
                    }
                    catch (Exception e)
                    {
                        e.Data["directory"] = recoveryDir;

                        errors.Add(e);
                    }
                }

                // Clean up the toArchive files which are old but weren't created in the previous directories
                string[] toArchiveFiles = Directory.GetFiles(Path.Combine(_offlineSettings.BackupDirectory, "WalFiles"));
                // The WalFiles listing sits outside the try blocks, so a missing folder propagates
                // directly instead of being gathered with the other errors.
                foreach (string file in toArchiveFiles)
                {
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        if (info.CreationTime < secondNewestRecovery)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception e)
                    {
                        e.Data["file"] = file;
                        errors.Add(e);
                    }
                }

            }

            if (errors.Count > 0)
            {
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Deletes the folder's files and then the folder. The final delete is not recursive, so a
        /// subfolder makes it throw.
        /// </summary>
        private void DeleteBackupDirectory(string directory)
        {
            string[] filesInPgrDir = Directory.GetFiles(directory);
            foreach (string file in filesInPgrDir)
            {
                File.Delete(file);
            }

            Directory.Delete(directory);
        }

        /// <summary>
        /// Deletes the data file and the global file of one backup when they are present.
        /// </summary>
        private void DeleteBackup(Backup backup)
        {
            if (File.Exists(backup.BackupFileData))
            {
                File.Delete(backup.BackupFileData);
            }

            if (File.Exists(backup.BackupFileGlobal))
            {
                File.Delete(backup.BackupFileGlobal);
            }
        }

        /// <summary>
        /// Skips a main cluster that is in recovery; a local cluster is not checked. The statement
        /// keeps 91 days of operations, measured against UTC now.
        /// </summary>
        public void DeleteOldDatabaseItems()
        {
            if (IsMain && this.IsInRecovery())
            {
                // Dont execute maintenance on the backup server
                return;
            }

            // remove 92 day old operations from the maintenace_operations table
            string query = string.Format("DELETE FROM {0}.maintenance_operations WHERE start_utc + INTERVAL '91 days' < TIMEZONE('UTC', NOW())", MaintenanceSchema);
            DbHelper.DefaultHelper.ExecuteScalar(ConnectionString, CommandType.Text, query);
        }

        #endregion

        #region Backup Server Management Methods

        /// <summary>
        /// Requires a main cluster in recovery, runs pg_ctl promote on its data directory, and
        /// throws on a non-zero exit. It then sleeps two seconds before returning.
        /// </summary>
        public void Promote()
        {
            if (!IsMain)
            {
                throw new NotSupportedException("Local cluster cannot be promoted because it doesn't participate in replication");
            }

            if (!this.IsInRecovery())
            {
                throw new NotSupportedException("A database that is not in recovery cannot be promoted.");
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(BinDirectory, "pg_ctl.exe"))
            {
                WorkingDirectory = BinDirectory,
                Arguments = "promote -D \"" + DataDirectory + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Logging.Default.Verbose(string.Format("Promoting PostgreSQL instance at {0}", DataDirectory));
            using (Process p = new Process() { StartInfo = startInfo })
            {
                p.Start();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new ApplicationException("Unable to promote PostgreSQL.") { Data = { { "Args", startInfo.Arguments }, { "Return Code", p.ExitCode } } };
                }
            }

            Thread.Sleep(TimeSpan.FromSeconds(2));
        }

        #endregion

        #region Extra Postgres Version Update Helpers

        // We don't want to overwhelm them by repeatedly prompting for updates from the install scripts.
        // The TestLab also prompts on start, which we'd rather not do.
        public static DateTime MinimumPostgreSQLUpdateCheckUtc
        {
            // A missing key falls back to the current time, and so does a value that cannot be
            // parsed, so either case allows a check. The setter stores the value in UTC in
            // round-trip format.
            get
            {
                string checkTime = _Settings.Ubiquitous.GetString(_RegKeyName_PostgreSqlBinaryCheck, DateTime.UtcNow.ToString("O"));
                DateTime postgresCheckTime;
                if (DateTime.TryParse(checkTime, out postgresCheckTime))
                {
                    return postgresCheckTime;
                }
                return DateTime.UtcNow;
            }
            set
            {
                _Settings.Ubiquitous.SetString(_RegKeyName_PostgreSqlBinaryCheck, value.ToUniversalTime().ToString("O"));
            }
        }

        /// <summary>
        /// Runs an update for the database. This will only execute on the main database.
        /// </summary>
        /// <param name="updateOnly">
        /// If True it will pass in the updateonly argument to the Postgres Binary Update. This will update the ini file and binaries based on versions but not update the DB.
        /// This should be set to true if the call is coming from DatabaseInstallUtil.
        /// </param>
        public void UpdatePostgreSqlBinaries(bool updateOnly)
        {
            // Gated three ways: by the stored next-check time, by main cluster only, and by having
            // no tenants. The next check is pushed 12 hours ahead before the utility starts, so a
            // failed start also waits 12 hours. The utility is launched without waiting for it.
            // Its working directory is three levels above the data directory, so ...\root\a\b\data
            // gives ...\root. Start failures are only traced.
            const string PostgreSqlUpdateUtil = "PostgreSqlUpdate\\PostgreSqlUpdateUtil.exe";
            if (MinimumPostgreSQLUpdateCheckUtc > DateTime.UtcNow)
            {
                Logging.Default.Verbose("Ignoring PostgreSQL update requests until " + MinimumPostgreSQLUpdateCheckUtc.ToLocalTime().ToString());
                return;
            }
            if (!IsMain)
            {
                // local database does not require update.
                return;
            }
            if (TenantHelper.TenantCount > 0)
            {
                // Use the MeltaVexDiagnostics utility to execute the update across all tenants
                Logging.Default.Notify("Unable to update PostgreSQL on a multi-tenant installation");
                return;
            }

            string updateUtilPath = Path.Combine(PackageSettings.InstallPath, PostgreSqlUpdateUtil);
            string workingDirectory = Directory.GetParent(PgSqlSettings.Current.GetDataDirectory(IsMain)).Parent.Parent.FullName;
            ProcessStartInfo startInfo = new ProcessStartInfo(updateUtilPath)
            {
                Arguments = "--noprompt " + (updateOnly ?  "--updateonly" : string.Empty),
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                MinimumPostgreSQLUpdateCheckUtc = DateTime.UtcNow + TimeSpan.FromHours(12);
                Process process = new Process { StartInfo = startInfo };
                process.Start();
            }
            catch (Exception exp)
            {
                Trace.WriteLine(exp); // disregard any exceptions for now...this is used to detect new updates...if something bad happens it should be logged in PostgreSQLUtil
            }
        }

        /// <summary>
        /// Throws NotSupportedException on the local cluster before touching the database.
        /// </summary>
        public void UpdateAuditTableConfiguration()
        {
            // Since the auditing table is shared across each database (because of inheritance), this only needs to be executed on the main cluster
            if (!IsMain)
            {
                throw new NotSupportedException();
            }

            AuditPartitionManager manager = new AuditPartitionManager(ConnectionString);

            // Guarantee that the table (and a partition) exists. We need to worry about creating a partition a year ahead so that when the next year starts,
            // there isn't an exception inserting into a table without a partition.
            manager.CreateChildTable(DateTime.Now.Year + 1, true);

            // Recreate the on_insert trigger to dynamically handle the above created tables.
            manager.UpdateOnInsertTrigger();
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Combines client addresses from this cluster and from the other one, built as a new
        /// instance, and removes duplicates.
        /// </summary>
        internal string[] GetAllIPsConnectedToPostgreSQL()
        {
            List<string> ips = new List<string>();
            ips.AddRange(GetIPsConnectedToPostgreSQL());
            PgDatabase otherDb = new PgDatabase(!IsMain);
            ips.AddRange(otherDb.GetIPsConnectedToPostgreSQL());
            return ips.Distinct().ToArray();
        }

        #endregion

        #region Instance Private Methods

        /// <summary>
        /// Returns one entry per distinct client address, dropping any /prefix suffix from its text
        /// form, so a.b.c.d/32 becomes a.b.c.d.
        /// </summary>
        private string[] GetIPsConnectedToPostgreSQL()
        {
            List<string> ips = new List<string>();
            string query = $"SELECT client_addr FROM pg_stat_activity WHERE client_addr IS NOT NULL GROUP BY client_addr";
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query))
            {
                while (reader.Read())
                {
                    string ip = reader.GetFieldValue<IPAddress>(0).ToString();
                    if (ip.IndexOf('/') > 0)
                    {
                        ip = ip.Substring(0, ip.IndexOf('/'));
                    }
                    ips.Add(ip);
                }
            }
            return ips.ToArray();
        }

        /// <summary>
        /// True for a parseable loopback address, or for any address that a DNS lookup of this
        /// host's name returns; unparseable input gives false. Despite the parameter name, IPv6
        /// strings parse as well.
        /// </summary>
        internal static bool IsLocalHost(string ipv4Address)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ipv4Address, out address))
            {
                return false;
            }

            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            foreach (IPAddress localAddress in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.Equals(localAddress))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops the Windows service and waits up to five minutes for it. On timeout with safe set,
        /// the TimeoutException is rethrown. Otherwise pg_ctl stop runs in immediate mode, which is
        /// what the mode expression gives when safe is false. A non-zero pg_ctl exit throws
        /// ApplicationException.
        /// </summary>
        internal void ShutdownPostgreSQL(bool safe)
        {
            ServiceController controller = new ServiceController(GetServiceName());
            controller.Stop();
            try
            {
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                if (safe)
                {
                    throw;
                }

                string immediateStop = safe ? "fast" : "immediate";
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(BinDirectory, "pg_ctl.exe"))
                {
					WorkingDirectory = BinDirectory,
                    Arguments = "stop -D \"" + DataDirectory + "\" -m " + immediateStop,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Logging.Default.Verbose("Forcing shutdown of PostgreSQL instance at " + DataDirectory + " using " + immediateStop);
                using (Process p = new Process() { StartInfo = startInfo })
                {
                    p.Start();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        throw new ApplicationException("Unable to shutdown PostgreSQL.") { Data = { { "Args", startInfo.Arguments }, { "Return Code", p.ExitCode } } };
                    }
                }
            }
        }

        /// <summary>
        /// Starts the service through ServiceManager with 30 as the wait argument, and throws
        /// unless the returned status text is Running, ignoring case.
        /// </summary>
        internal void StartPostgreSQL()
        {
            string database = GetServiceName();
            string status = new ServiceManager().StartService(database, 30);
            if (!status.Equals("Running", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ApplicationException("Could not start postgreSQL") { Data = { { "Service Name", database }, { "Status", status } } };
            }
        }

        /// <summary>
        /// Clears a read-only attribute first because File.Delete throws on read-only files. A
        /// missing file is ignored.
        /// </summary>
        private void ForceFileDelete(string fileToDelete)
        {
            if (File.Exists(fileToDelete))
            {
                if ((File.GetAttributes(fileToDelete) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(fileToDelete, FileAttributes.Normal);
                }

                File.Delete(fileToDelete);
            }
        }

        /// <summary>
        /// Copies the standby marker from backup_settings into the data directory: standby.signal
        /// from version 12 on, recovery.conf before that. The marker is created in backup_settings
        /// first if it is missing. File.Copy does not overwrite, so the target must not exist yet.
        /// </summary>
        private void InstallReplicationConfigFiles(string masterIPAddress, int masterPort, DirectoryInfo dataDirectory)
        {
            DirectoryInfo backupSettings = GetBackupSettingsDirectoryInfo();
            string configToInstall;
            Action<string> createConfigIfMissing;
            if (PgSqlSettings.Current.CurrentVersion >= new PgSqlVersion(12, 0))
            {
                configToInstall = "standby.signal";
                createConfigIfMissing = (path) =>
                {
                    Logging.Default.Warning("The required standby.signal file was not found where expected. A new file will be created.");
                    File.Create(path).Dispose();
                };
            }
            else
            {
                configToInstall = "recovery.conf";
                createConfigIfMissing = (path) =>
                {
                    Logging.Default.Warning("The required recovery configuration file was not found where expected. A new file will be generated.");
                    this.CreateRecoveryConfigurationFile(masterIPAddress, masterPort, path);
                };
            }
            string dataConfigPath = Path.Combine(dataDirectory.FullName, configToInstall);
            string backupConfigPath = Path.Combine(backupSettings.FullName, configToInstall);

            if (!File.Exists(backupConfigPath))
            {
                createConfigIfMissing(backupConfigPath);
            }
            File.Copy(backupConfigPath, dataConfigPath);
		}

        /// <summary>
        /// Stages standby configuration in backup_settings before the base backup. From version 12
        /// it writes primary_conninfo into a fresh postgresql-conf-to-update.txt and creates
        /// standby.signal; earlier versions regenerate recovery.conf from the template. File.Create
        /// truncates any existing file.
        /// </summary>
        private void PrepRecoveryConfiguration(string masterIPAddress, int masterPort, DirectoryInfo dataDirectory)
        {
            DirectoryInfo backupSettings = GetBackupSettingsDirectoryInfo();

            // Create the standby.signal file to be ready to recover as a replication secondary
            if (PgSqlSettings.Current.CurrentVersion >= new PgSqlVersion(12, 0))
            {
                var configurationManager = new global::PostgreSql.Configuration.ConfigurationFileManager(PgSqlSettings.Current.CurrentVersion);
                //To set primary_conninfo in postgresql.conf file
                string postgresqlConfPath = Path.Combine(backupSettings.FullName, "postgresql-conf-to-update.txt");
                File.Create(postgresqlConfPath).Dispose();
                configurationManager.SetPrimaryConnectionInfo(masterIPAddress, masterPort, postgresqlConfPath);

                File.Create(Path.Combine(backupSettings.FullName, "standby.signal")).Dispose();
            }
            else
            {
                string backupConfigPath = Path.Combine(backupSettings.FullName, "recovery.conf");

                ForceFileDelete(backupConfigPath);

                CreateRecoveryConfigurationFile(masterIPAddress, masterPort, backupConfigPath);
            }
        }

        /// <summary>
        /// Fills the [ADDRESS] and [PORT] placeholders of the replication template and writes the
        /// result, replacing any existing file. Example: master port 5432 gives primary_conninfo =
        /// 'host=&lt;master&gt; port=5432'.
        /// </summary>
        private void CreateRecoveryConfigurationFile(string masterIPAddress, int masterPort, string fileName)
        {
            string template = GetRecoveryConfigTemplateForReplication();
            template = template.Replace("[ADDRESS]", masterIPAddress);
            template = template.Replace("[PORT]", masterPort.ToString());
            File.WriteAllText(fileName, template);
            Logging.Default.Verbose("Created " + fileName);
        }

        /// <summary>
        /// Writes a file that holds only restore_command, for point-in-time recovery on versions
        /// before 12.
        /// </summary>
        private static void CreateRecoveryConfigurationFile(string recoveryCommand, string fileName)
        {
            Meltavex.PostgreSql.InstallationSupport.ConfigurationHelper recoveryConf = new Meltavex.PostgreSql.InstallationSupport.ConfigurationHelper();

            var recoveryValues = new List<Meltavex.PostgreSql.InstallationSupport.ConfigurationProperty>();
            recoveryValues.Add(new ConfigurationProperty("restore_command", recoveryCommand, " Recover archived WAL files for playback", "Point-in-time recovery"));
            foreach (ConfigurationProperty prop in recoveryValues)
            {
                recoveryConf.AddProperty(prop);
            }

            recoveryConf.SaveAs(fileName);
            Logging.Default.Verbose("Created " + fileName);
        }

        /// <summary>
        /// The template is created once with standby_mode on and a placeholder primary_conninfo. An
        /// existing file is used as it is, so edits to it carry into every generated recovery.conf.
        /// </summary>
        private string GetRecoveryConfigTemplateForReplication()
        {
            string templateName = Path.Combine(GetBackupSettingsDirectoryInfo().FullName, "recovery.template");
            if (!File.Exists(templateName))
            {
                Meltavex.PostgreSql.InstallationSupport.ConfigurationHelper template = new Meltavex.PostgreSql.InstallationSupport.ConfigurationHelper();
                template.AddProperty(new ConfigurationProperty("standby_mode", "on", " Must be set to on for replication to work", "Replication"));
                template.AddProperty(new ConfigurationProperty("primary_conninfo", "'host=[ADDRESS] port=[PORT]'", " e.g. 'host=localhost port=5432'", "Replication"));
                template.SaveAs(templateName);
            }

            return File.ReadAllText(templateName);
        }

        /// <summary>
        /// Returns schema.table names for every table in pg_tables, system catalogs included.
        /// </summary>
        private string[] GetAllTables()
        {
            List<string> tables = new List<string>();
            string query = "SELECT schemaname || '.' || tablename FROM pg_tables;";
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query))
            {
                while (reader.Read())
                {
                    tables.Add(reader.GetString(0));
                }
            }

            return tables.ToArray();
        }

        /// <summary>
        /// Splits "schema.table" at its dots, uses the first two parts as parameters, and returns
        /// every index on that table.
        /// </summary>
        private DbIndex[] GetTableIndexes(string tableName)
        {
            List<DbIndex> indexes = new List<DbIndex>();
            string[] tableName_parts = tableName.Split('.');
            string query = "SELECT schemaname, indexname FROM pg_indexes where schemaname = :prm_schema AND tablename = :prm_table;";
            var parms = new[] { new NpgsqlParameter("prm_schema", tableName_parts[0]), new NpgsqlParameter("prm_table", tableName_parts[1]) };
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query, parms))
            {
                while (reader.Read())
                {
                    DbIndex dbi = new DbIndex
                    {
                        SchemaName = reader.GetString(0),
                        Name = reader.GetString(1)
                    };
                    indexes.Add(dbi);
                }
            }

            return indexes.ToArray();
        }

        /// <summary>
        /// Returns the owning table as "schema.table" for a "schema.index" name, or null when no
        /// such index exists.
        /// </summary>
        private string GetIndexTable(string indexName)
        {
            string[] index_parts = indexName.Split('.');
            string query = "SELECT schemaname || '.' || tablename FROM pg_indexes where schemaname = :prm_schema AND indexname = :prm_index;";
            var parms = new[] { new NpgsqlParameter("prm_schema", index_parts[0]), new NpgsqlParameter("prm_index", index_parts[1]) };
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query, parms))
            {
                while (reader.Read())
                {
                    return reader.GetString(0);
                }
            }
            return null;
        }

        /// <summary>
        /// Sum of deleted and updated tuples since statistics were last reset. Returns 0 when the
        /// table has no row in pg_stat_user_tables, as with a system catalog.
        /// </summary>
        private long GetTuplesChangedCount(string schemaName, string tableName)
        {
            string query = "SELECT n_tup_del, n_tup_upd FROM pg_stat_user_tables WHERE schemaName = :prm_schema AND relname = :prm_table;";
            var parms = new[] { new NpgsqlParameter("prm_schema", schemaName), new NpgsqlParameter("prm_table", tableName) };
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query, parms))
            {
                if (reader.Read())
                {
                    long deleteCount = reader.GetInt64(0);
                    long updateCount = reader.GetInt64(1);
                    return deleteCount + updateCount;
                }
            }
            return 0;
        }

        /// <summary>
        /// The count is placed directly into the SQL text, and only user tables with more live
        /// tuples than that count are returned.
        /// </summary>
        private string[] GetBigTables(int rowCount = 100000)
        {
            List<string> tables = new List<string>();
            string query = $"SELECT schemaname || '.' || relname FROM pg_stat_user_tables WHERE n_live_tup > {rowCount};";
            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query))
            {
                while (reader.Read())
                {
                    tables.Add(reader.GetString(0));
                }
            }
            return tables.ToArray();
        }

        /// <summary>
        /// Estimates each index's wasted space from catalog statistics and returns its table when
        /// realbloat, the percentage in column 5, exceeds the threshold. A table appears once per
        /// bloated index, so duplicates can occur; the callers here only use Contains. Indexes on
        /// columns without statistics rows drop out of the joins.
        /// </summary>
        private string[] GetTablesWithIndexBloat(int bloatPercentThreshold)
        {
            List<string> tables = new List<string>();
            string query =
                @"SELECT nspname AS schema_name, c.relname AS table_name, index_name, bs*(sub.relpages)::bigint AS totalbytes,
  CASE WHEN sub.relpages <= otta THEN 0 ELSE bs*(sub.relpages-otta)::bigint END AS wastedbytes,
  CASE WHEN sub.relpages <= otta THEN 0 ELSE bs*(sub.relpages-otta)::bigint * 100 / (bs*(sub.relpages)::bigint) END AS realbloat
FROM (
  SELECT bs, nspname, table_oid, index_name, relpages, coalesce(
	ceil((reltuples*(4+nulldatahdrwidth))/(bs-pagehdr::float)) +
	  CASE WHEN am.amname IN ('hash','btree') THEN 1 ELSE 0 END , 0 -- btree and hash have a metadata reserved block
	) AS otta
  FROM (
	SELECT maxalign, bs, nspname, relname AS index_name, reltuples, relpages, relam, table_oid,
	  ( index_tuple_hdr_bm +
		  maxalign - CASE /* Add padding to the index tuple header to align on MAXALIGN */
			WHEN index_tuple_hdr_bm%maxalign = 0 THEN maxalign ELSE index_tuple_hdr_bm%maxalign END
		+ nulldatawidth + maxalign - CASE /* Add padding to the data to align on MAXALIGN */
			WHEN nulldatawidth::integer%maxalign = 0 THEN maxalign ELSE nulldatawidth::integer%maxalign END
	  )::numeric AS nulldatahdrwidth, pagehdr
	FROM (
	  SELECT
		i.nspname, i.relname, i.reltuples, i.relpages, i.relam, s.starelid, a.attrelid AS table_oid,
		current_setting('block_size')::numeric AS bs,
		/* MAXALIGN: 4 on 32bits, 8 on 64bits */
		8 AS maxalign,
		/* per page header, fixed size: 20 for Postgres version 7.X, 24 for others */
		24 AS pagehdr,
		/* per tuple header: add index_attribute_bm if some cols are null-able */
		CASE WHEN max(coalesce(s.stanullfrac,0)) = 0 THEN 2 ELSE 2 + 4 END AS index_tuple_hdr_bm,
		/* data len: we remove null values save space using it fractionnal part from stats */
		sum( (1-coalesce(s.stanullfrac, 0)) * coalesce(s.stawidth, 2048) ) AS nulldatawidth
	  FROM pg_attribute AS a
		JOIN pg_statistic AS s ON s.starelid=a.attrelid AND s.staattnum = a.attnum
		JOIN (
		  SELECT nspname, relname, reltuples, relpages, indrelid, relam, regexp_split_to_table(indkey::text, ' ')::smallint AS attnum
		  FROM pg_index
			JOIN pg_class ON pg_class.oid=pg_index.indexrelid
			JOIN pg_namespace ON pg_namespace.oid = pg_class.relnamespace
		) AS i ON i.indrelid = a.attrelid AND a.attnum = i.attnum
	  WHERE a.attnum > 0
	  GROUP BY 1, 2, 3, 4, 5, 6, 7, 8, 9
	) AS s1
  ) AS s2
	LEFT JOIN pg_am am ON s2.relam = am.oid
) as sub
JOIN pg_class c ON c.oid=sub.table_oid
ORDER BY 1,2,3;";

            using (var reader = Meltavex.Data.Npgsql.NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, query))
            {
                while (reader.Read())
                {
                    string schemaName = reader.GetString(0);
                    string tableName = reader.GetString(1);
                    // The comparison is strict, so a bloat of 60 does not pass a threshold of 60.
                    float realBloat = reader.GetFloat(5);
                    if (realBloat > bloatPercentThreshold)
                    {
                        tables.Add(string.Format("{0}.{1}", schemaName, tableName));
                    }
                }
            }
            return tables.ToArray();
        }

		#endregion

		#region IPgDatabase

		/// <summary>
		/// Explicit interface members forward to the public ones. GetDatabases returns a new main
		/// and local pair, just as the static method does.
		/// </summary>
		IPgDatabase[] IPgDatabase.GetDatabases()
		{
			IPgDatabase[] result = PgDatabase.GetDatabases();
			return result;
		}

		bool IPgDatabase.IsMain => IsMain;

		bool IPgDatabase.IsRunning()
		{
			return IsRunning();
		}

		bool IPgDatabase.IsInRecovery()
		{
			return IsInRecovery();
		}

		void IPgDatabase.UpdateRoleAccess(string userName, string password, string loginRole, PgAuthenticationMethod accessMethod)
		{
			UpdateRoleAccess(userName, password, loginRole, accessMethod);
		}

		void IPgDatabase.EnsureUserIsListedInHBA(string userName, PgAuthenticationMethod accessMethod)
		{
			EnsureUserIsListedInHBA(userName, accessMethod);
		}

		#endregion

	}
}
