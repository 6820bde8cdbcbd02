/*
 * Keeps a small "site" schema in PostgreSQL that holds database-wide locks, a queue of
 * post-install SQL tasks, per-table reindex settings and the stored product version. BeginUpdate
 * is the main entry: it creates or updates that schema, clears this process's old locks and takes
 * a one-hour lock that UpdateComplete releases. Locks are rows in site.locks, written and removed
 * through plpgsql functions that InstallSite re-creates on every run. Callers can use the instance
 * methods, which remember the lock id in _lockUID, or the static ones, which take a connection
 * string and lock id directly. Every database call goes through NpgsqlHelper with the supplied
 * connection string.
 */
using Meltavex.Data.Npgsql;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace Meltavex.DatabaseInstallation.Npgsql {
	/// <summary>
	/// Instance methods share _lockUID, so one instance follows one lock at a time; a second
	/// AcquireLock overwrites the remembered id without releasing the first lock.
	/// </summary>
	public class SiteManagementHelper {
		/// <summary>
		/// Passed unchanged to every NpgsqlHelper call made by the instance methods.
		/// </summary>
		public readonly string ConnectionString;
		/// <summary>
		/// Several SQL strings below write the schema name 'site' directly instead of using this
		/// constant, so changing it alone would leave those queries pointing at the old schema.
		/// </summary>
		internal const string SiteManagementSchema = "site";

		public SiteManagementHelper(string connectionString) {
			ConnectionString = connectionString;
		}
		/// <summary>
		/// Null until AcquireLock succeeds. ReleaseLock does not clear it, so a later ValidateLock
		/// still queries the database and then throws because the row is gone.
		/// </summary>
		private Guid? _lockUID;

		/// <summary>
		/// <para>Acquires a lock for this machine and process. Locks are stored in the database, so they are visible to other connections and applications.</para>
		/// <para>A lock remains in effect until it is released or expires. Expired locks are removed when the next lock is acquired.</para>
		/// <para>ExtendLock can be used to add additional time to a lock before it expires. ReleaseOldLocks and ReleaseCurrentLocks release the locks of this machine.</para>
		/// </summary>
		/// <param name="operation">An information string indicating the operation being performed</param>
		/// <param name="timeRequired">This time period should be longer than the time required for the anticipated operation. (ex. one hour)</param>
		public Guid AcquireLock(String operation, TimeSpan timeRequired) {
			// _AcquireLock either returns the new lock id or throws, so _lockUID is assigned only
			// on success.
			_lockUID = _AcquireLock(ConnectionString, operation, Environment.MachineName, timeRequired);
			return _lockUID.Value;
		}

		public void ValidateLock() {
			// Without a prior AcquireLock there is nothing to check, so this throws before any
			// database call.
			if(!_lockUID.HasValue) { throw new Exception("No lock exists"); }
			_ValidateLock(ConnectionString, _lockUID.Value);
		}
		public void ReleaseLock() {
			// Calling this with no lock acquired does nothing, so UpdateComplete can run even when
			// BeginUpdate failed before taking its lock.
			if(!_lockUID.HasValue) { return; }
			_ReleaseLock(ConnectionString, _lockUID.Value);
		}

		/// <summary>
		/// The order matters: InstallSite must run first so that site.locks and the lock functions
		/// exist before they are called below.
		/// </summary>
		public void BeginUpdate(bool skipVersionCheck, Version productVersionToSet) {
			InstallSite(skipVersionCheck, productVersionToSet);

			List<NpgsqlParameter> ps = new List<NpgsqlParameter> {
				new NpgsqlParameter("prm_machine", Environment.MachineName),
				new NpgsqlParameter("prm_process_name", Process.GetCurrentProcess().ProcessName)
			};
			// Text parameters become citext so they match the CITEXT arguments of
			// release_lock_by_process_name.
			foreach(var p in ps) {
				if(p.NpgsqlDbType == NpgsqlDbType.Text) {
					p.NpgsqlDbType = NpgsqlDbType.Citext;
				}
			}
			// Deletes every lock row on this machine with the same process name, including rows of
			// other running instances with that name, so a lock left by an earlier run cannot
			// block the acquire below.
			NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.StoredProcedure, $"{SiteManagementSchema}.release_lock_by_process_name", ps.ToArray());

			// A one-hour lock; a longer update must call ExtendLock before it expires, or
			// ValidateLock will start to fail.
			AcquireLock("Update", TimeSpan.FromHours(1));


		}
		/// <summary>
		/// Releases the lock taken by BeginUpdate through the remembered _lockUID.
		/// </summary>
		public void UpdateComplete(bool success) {
			ReleaseLock();
		}

		/// <summary>
		/// Returns "schema.table" names, e.g. "public.orders", in the order the database returns
		/// them, because the query has no ORDER BY; an empty table gives an empty array.
		/// </summary>
		public String[] GetTablesForRegularReindex() {

			List<String> retVal = new List<string>();

			String sql = "SELECT schema_name || '.' || table_name FROM site.tables_requiring_regular_reindex;";
			using(NpgsqlDataReader dr = NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, sql)) {
				while(dr.Read()) {
					retVal.Add(dr.GetString(0));
				}
			}

			return retVal.ToArray();
		}

		/// <summary>
		/// Same shape as GetTablesForRegularReindex, reading the exclusion table instead.
		/// </summary>
		public String[] GetTablesToExcludeFromReindex() {

			List<String> retVal = new List<string>();

			String sql = "SELECT schema_name || '.' || table_name FROM site.tables_to_exclude_from_reindex;";
			using(NpgsqlDataReader dr = NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, sql)) {
				while(dr.Read()) {
					retVal.Add(dr.GetString(0));
				}
			}

			return retVal.ToArray();
		}

		/// <summary>
		/// Queues a SQL statement to run after installation, tied to a schema and a test query.
		/// </summary>
		internal void CreatePostInstallTask(string schemaName, string sqltestCondtion, string sqlToExecute) {

			var ps = new List<NpgsqlParameter> {
				new NpgsqlParameter("prm_execute_sql", sqlToExecute)
			};
			// Duplicates are detected only by sql_to_execute: the same SQL queued again with a
			// different schema or test condition is still skipped.
			string sql = $"SELECT Count(*) FROM {SiteManagementSchema}.post_install_items WHERE sql_to_execute =:prm_execute_sql";


			// PostgreSQL COUNT(*) returns bigint, hence the cast to long; only a count of zero
			// leads to the insert.
			if(((long)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, sql, ps.ToArray()) == 0L)) {
				ps.Add(new NpgsqlParameter("prm_test_sql", sqltestCondtion));
				// A null schema is stored as an empty string, the same mapping GetPostProcessTasks
				// uses, so null and "" select the same tasks.
				ps.Add(new NpgsqlParameter("prm_schema", NpgsqlDbType.Citext) { Value = schemaName ?? String.Empty });

				sql = $@"INSERT INTO {SiteManagementSchema}.post_install_items (schema, test_sql_continue_if_true, sql_to_execute) 
VALUES (:prm_schema, :prm_test_sql, :prm_execute_sql)";
				NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, sql, ps.ToArray());
			}
		}

		/// <summary>
		/// task.ID is an int, so interpolating it yields a plain number in the WHERE clause.
		/// </summary>
		internal void MarkTaskAsStarted(PostProcessTask task) {
			// Only start_time is set here; the row stays in the queue until MarkTaskAsComplete
			// deletes it.
			string sql = $"UPDATE {SiteManagementSchema}.post_install_items SET start_time = now() WHERE post_install_item_id = {task.ID}";
			NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, sql);
		}

		/// <summary>
		/// Completion deletes the row, so finished tasks never appear again in GetPostProcessTasks.
		/// </summary>
		internal void MarkTaskAsComplete(PostProcessTask task) {
			string sql = $"DELETE FROM {SiteManagementSchema}.post_install_items WHERE post_install_item_id = {task.ID}";
			NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, sql);
		}

		/// <summary>
		/// Reads the queued tasks for one schema; a null schema queries the empty-string schema.
		/// </summary>
		internal IEnumerable<PostProcessTask> GetPostProcessTasks(string schema) {
			List<PostProcessTask> retVal = new List<PostProcessTask>();

			String sql = $"SELECT post_install_item_id, test_sql_continue_if_true, sql_to_execute FROM {SiteManagementSchema}.post_install_items WHERE schema = :prm_schema";
			// citext makes the schema match case-insensitive, so "Public" and "public" return the
			// same tasks.
			NpgsqlParameter prmSchema = new NpgsqlParameter("prm_schema", NpgsqlDbType.Citext) { Value = schema ?? String.Empty };
			using(NpgsqlDataReader dr = NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, sql, prmSchema)) {
				while(dr.Read()) {
					// Schema is filled from the argument as passed, so it can be null even though
					// the stored value is "".
					retVal.Add(new PostProcessTask {
						ID = dr.GetInt32(0),
						CheckShouldPerformSql = dr.GetString(1),
						SqlToExecute = dr.GetString(2),
						Schema = schema
					});
				}
			}

			// The rows are read into a list and returned as an array, so the reader is closed
			// before the caller looks at any task.
			return retVal.ToArray();
		}

		/// <summary>
		/// Makes site.tables_requiring_regular_reindex agree with the table's
		/// RequiresFrequentReindexing flag.
		/// </summary>
		internal void ConfigureFrequentReindexForTable(NpgsqlTableDefinition table) {
			// A null flag means no preference, so the stored setting is left as it is.
			if(!table.RequiresFrequentReindexing.HasValue) { return; }

			// Called once for each command, so the count query and the insert or delete each get
			// their own parameter objects; null schema or table names become empty strings.
			Func<NpgsqlParameter[]> tableParameters = () => new NpgsqlParameter[] {
				new NpgsqlParameter("prm_schema_name", NpgsqlDbType.Citext) { Value = table.Schema ?? String.Empty },
				new NpgsqlParameter("prm_table_name", NpgsqlDbType.Citext) { Value = table.Table ?? String.Empty }
			};
			string sql = "SELECT COUNT(*) FROM site.tables_requiring_regular_reindex WHERE schema_name = :prm_schema_name AND table_name = :prm_table_name";
			bool exists = (long)NpgsqlHelper.ExecuteScalar(ConnectionString, System.Data.CommandType.Text, sql, tableParameters()) != 0;
			// Together with the next check this covers all four cases, e.g. flag true and row
			// present means return, and flag false and row absent means return. Only true with no
			// row (insert) and false with a row (delete) reach the update below.
			if(exists) {
				if(table.RequiresFrequentReindexing.Value) { return; }
			}
			if(!exists) {
				if(!table.RequiresFrequentReindexing.Value) { return; }
			}

			// At this point the flag always disagrees with the stored state, so one of the two
			// statements is chosen.
			string updateSql = null;
			if(table.RequiresFrequentReindexing.Value) {
				updateSql = "INSERT INTO site.tables_requiring_regular_reindex (schema_name, table_name) Values (:prm_schema_name, :prm_table_name);";
			} else {
				updateSql = "DELETE FROM site.tables_requiring_regular_reindex WHERE schema_name = :prm_schema_name AND table_name = :prm_table_name;";
			}

			if(!String.IsNullOrWhiteSpace(updateSql)) {
				NpgsqlHelper.ExecuteNonQuery(ConnectionString, System.Data.CommandType.Text, updateSql, tableParameters());
			}
		}


		/// <summary>
		/// Unlike the instance AcquireLock this stores nothing; the caller must keep the returned
		/// id for ReleaseLock, ValidateLock and ExtendLock.
		/// </summary>
		public static Guid AcquireLock(string connectionString, string operation, TimeSpan timeRequired) {
			return _AcquireLock(connectionString, operation, Environment.MachineName, timeRequired);
		}

		public static void ReleaseLock(string connectionString, Guid lockUID) {
			_ReleaseLock(connectionString, lockUID);
		}

		/// <summary>
		/// Matches by machine and process name, so it also removes locks held by other running
		/// processes with the same name on this machine.
		/// </summary>
		public static void ReleaseOldLocks(string connectionString) {
			_ReleaseOldLocks(connectionString, Environment.MachineName, Process.GetCurrentProcess().ProcessName);
		}

		/// <summary>
		/// Matches by machine and the current process id, so only locks taken by this running
		/// process are removed.
		/// </summary>
		public static void ReleaseCurrentLocks(string connectionString) {
			_ReleaseCurrentLocks(connectionString, Environment.MachineName, Process.GetCurrentProcess().Id);
		}

		/// <summary>
		/// Confirms a lock exists and has not expired.
		/// </summary>
		/// <param name="lockUID"></param>
		public static void ValidateLock(string connectionString, Guid lockUID) {
			_ValidateLock(connectionString, lockUID);
		}

		/// <summary>
		/// Sets the expiration to now plus timeRequired rather than adding time to the old
		/// expiration; throws ExclusiveLockException if the lock row no longer exists.
		/// </summary>
		public static void ExtendLock(string connectionString, Guid lockUID, TimeSpan timeRequired) {
			_ExtendLock(connectionString, lockUID, timeRequired);
		}


		/// <summary>
		/// Builds the parameters for site.acquire_lock, whose SQL body is created in
		/// UpdateProcedures.
		/// </summary>
		private static Guid _AcquireLock(string connectionString, String operation, String machine, TimeSpan timeRequired) {
			List<NpgsqlParameter> ps = new List<NpgsqlParameter> {
				new NpgsqlParameter("prm_description", operation) ,
				new NpgsqlParameter("prm_machine", Environment.MachineName) ,
				new NpgsqlParameter("prm_process_name", Process.GetCurrentProcess().ProcessName) ,
				new NpgsqlParameter("prm_process_id", Process.GetCurrentProcess().Id) ,
				new NpgsqlParameter("prm_expiration_utc", DateTime.UtcNow.Add(timeRequired))
			};
			// Text parameters are sent as citext to match the CITEXT
			// arguments of the site functions.
			foreach(var p in ps) {
				if(p.NpgsqlDbType == NpgsqlDbType.Text) {
					p.NpgsqlDbType = NpgsqlDbType.Citext;
				}
			}
			// Receives the uuid that site.acquire_lock returns.
			NpgsqlParameter prmOutput = new NpgsqlParameter { Direction = ParameterDirection.Output, DbType = DbType.Guid, Size = -1 };
			ps.Add(prmOutput);

			try {
				NpgsqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, $"{SiteManagementSchema}.acquire_lock", ps.ToArray());
				// Reached only when the function call succeeded, so the output value holds the new
				// lock id.
				return (Guid)prmOutput.Value;
			} catch(NpgsqlException npe) {
				//unique_violation
				if((npe as PostgresException)?.SqlState == "23505") {
					// acquire_lock writes the same database value on every insert, so a unique
					// violation is reported as another process holding the lock rather than as a
					// raw database error.
					throw new ExclusiveLockException("The database cannot be upgraded at this time because another process has an exclusive lock on the database.");
				} else {
					throw;
				}
			}
		}

		/// <summary>
		/// Deletes the row by id; an unknown or already released id deletes nothing and raises no
		/// error.
		/// </summary>
		private static void _ReleaseLock(string connectionString, Guid lockUID) {
			List<NpgsqlParameter> ps = new List<NpgsqlParameter> { new NpgsqlParameter("prm_lock_uid", lockUID) };
			NpgsqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, $"{SiteManagementSchema}.release_lock", ps.ToArray());
		}

		/// <summary>
		/// Text parameters are turned into citext below, to match the function's CITEXT arguments.
		/// </summary>
		private static void _ReleaseOldLocks(string connectionString, String machine, String processName) {
			List<NpgsqlParameter> ps = new List<NpgsqlParameter> {
				new NpgsqlParameter("prm_machine", machine),
				new NpgsqlParameter("prm_process_name", processName)
			};
			foreach(var p in ps) {
				if(p.NpgsqlDbType == NpgsqlDbType.Text) {
					p.NpgsqlDbType = NpgsqlDbType.Citext;
				}
			}
			NpgsqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, $"{SiteManagementSchema}.release_lock_by_process_name", ps.ToArray());
		}

		/// <summary>
		/// Only the machine name is text here; the process id stays an integer parameter.
		/// </summary>
		private static void _ReleaseCurrentLocks(string connectionString, String machine, Int32 processID) {
			List<NpgsqlParameter> ps = new List<NpgsqlParameter> {
				new NpgsqlParameter("prm_machine", machine),
				new NpgsqlParameter("prm_process_id", processID)
			};
			foreach(var p in ps) {
				if(p.NpgsqlDbType == NpgsqlDbType.Text) {
					p.NpgsqlDbType = NpgsqlDbType.Citext;
				}
			}
			NpgsqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, $"{SiteManagementSchema}.release_lock_by_process_id", ps.ToArray());
		}

		/// <summary>
		/// Reads the lock row directly instead of calling a function, and turns a missing row or an
		/// expired time into an exception.
		/// </summary>
		private static void _ValidateLock(string connectionString, Guid lockUID) {
			List<NpgsqlParameter> ps = new List<NpgsqlParameter> { new NpgsqlParameter("prm_lock_uid", lockUID) };
			Object expObj = NpgsqlHelper.ExecuteScalar(connectionString, CommandType.Text, $"SELECT expiration_utc FROM {SiteManagementSchema}.locks WHERE lock_uid = :prm_lock_uid", ps.ToArray());
			// No row means the lock was released, or purged as expired by a later acquire_lock.
			if(expObj == null || expObj == DBNull.Value) {
				throw new Exception("The supplied lock is not valid.");
			}
			DateTime exp = (DateTime)expObj;
			exp = exp.ToLocalTime();
			// The expiration is compared with DateTime.UtcNow, the same clock _AcquireLock and
			// _ExtendLock use when they write it. For example, a lock stored as expiring at 10:00
			// fails once UTC time passes 10:00.
			if(exp.ToUniversalTime() < DateTime.UtcNow) {
				throw new Exception("The supplied lock has expired.");
			}
		}

		/// <summary>
		/// Calls the variant that returns the affected row count, so a missing lock can be
		/// detected.
		/// </summary>
		private static void _ExtendLock(string connectionString, Guid lockUID, TimeSpan timeRequired) {
			List<NpgsqlParameter> ps = new List<NpgsqlParameter> {
				new NpgsqlParameter("prm_lock_uid", lockUID),
				new NpgsqlParameter("prm_expiration_utc", DateTime.UtcNow.Add(timeRequired))
			};
			// The function returns ROW_COUNT from its UPDATE; lock_uid is the table key, so the
			// count is 0 or 1.
			Object val = NpgsqlHelper.ExecuteScalar(connectionString, CommandType.StoredProcedure, $"{SiteManagementSchema}.extend_lock_returns_affected", ps.ToArray());
			// A count of 0 means no row had this id. An expired row that no acquire_lock has
			// purged yet is still updated, and so still extended.
			if(val == null || val == DBNull.Value || (val is int && (int)val < 1)) {
				throw new ExclusiveLockException("The lock could not be extended because it is no longer valid.");
			}
		}

		// Contains DDL to build the schema for processes and background tasks
		private void InstallSite(bool skipVersionCheck, Version productVersionToSet) {

			// The version is needed below both for the comparison and for the value written to
			// settings.
			if(productVersionToSet == null) {
				throw new ArgumentNullException(nameof(productVersionToSet));
			}

			// Create schema
			Object scalar = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, @"SELECT nspname FROM pg_namespace WHERE nspname = 'site'");
			if(scalar == null || scalar == DBNull.Value) {
				NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, @"CREATE schema site");
			}

			// Get current version
			if(!skipVersionCheck) {
				// On a first install the settings table does not exist yet, so there is no stored
				// version to compare and the DDL below runs.
				scalar = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE table_schema = 'site' AND table_name = 'settings'");
				if((long)scalar > 0) {
					String sql = @"SELECT value FROM site.settings WHERE name = 'Product Version'";
					scalar = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, sql);
					Version v = scalar == null ? new Version(1, 0) : new Version((string)scalar);
					// Only a stored version newer than the one being installed skips the DDL.
					// Stored 2.1 against 2.0 returns here, while stored 2.0 against 2.0 runs the
					// DDL again.
					if(v > productVersionToSet) {
						return;
					}
				}
			}

			// Tables, then the empty trigger and view steps, then functions, then the UpdateData
			// hook; the version is written only after all of them succeed.
			UpdateTables();
			UpdateTriggers();
			UpdateViews();
			UpdateProcedures();
			UpdateData();

			scalar = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"SELECT COALESCE(value, '1.0.0.0') FROM {SiteManagementSchema}.settings WHERE name = 'Product Version'");
			if(scalar == null || scalar == DBNull.Value) {
				NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, $@"INSERT INTO {SiteManagementSchema}.settings (name, value) Values ('{"Product Version"}','{productVersionToSet}')");
			} else {
				Version v = new Version((string)scalar);
				if(productVersionToSet > v) {
					NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, $@"UPDATE {SiteManagementSchema}.settings SET value = '{productVersionToSet}' WHERE name = '{"Product Version"}'");
				}
			}
		}

		/// <summary>
		/// Each table is described in code and passed to CreateOrUpdateTableDefinition, so running
		/// this again only adds what is missing.
		/// </summary>
		private void UpdateTables() {

			NpgsqlTableDefinition table = new NpgsqlTableDefinition(SiteManagementSchema, "backups");
			table.AddColumn("backup_id", "serial", true);
			table.AddColumn("operation_id", "int", false, null, true);
			table.AddColumn("archive_start_utc", "timestamp without time zone", false, null, true);
			table.AddColumn("archive_end_utc", "timestamp without time zone", false, null, true);
			table.AddColumn("global_file", "citext", false, null, true);
			table.AddColumn("data_file", "citext", false, null, false);
			//If there are new columns on this specific table, they can go here.	
			CreateOrUpdateTableDefinition(table);

			table = new NpgsqlTableDefinition(SiteManagementSchema, "locks");
			// The default uuid_generate_v4() must be available in the database for acquire_lock's
			// insert to get a lock id.
			table.AddColumn("lock_uid", "uuid", true, "uuid_generate_v4()");
			table.AddColumn("database", "citext", false, null, false);
			table.AddColumn("machine", "citext", false, null, false);
			table.AddColumn("process_name", "citext", false, null, false);
			table.AddColumn("process_id", "integer", false, null, false);
			table.AddColumn("start_utc", "timestamp without time zone", false, "utcnow");
			table.AddColumn("expiration_utc", "timestamp without time zone", false, null, false);
			table.AddColumn("description", "citext", false, null, false);
			//If there are new columns on this specific table, they can go here.
			CreateOrUpdateTableDefinition(table);
			{
				// The index on locks.database is built only when its count query returns zero, so
				// reruns leave it in place.
				NpgsqlDatabaseInstaller.IndexSqlHelper helper = new NpgsqlDatabaseInstaller.IndexSqlHelper(SiteManagementSchema, true, "locks", new string[] { "database" });
				var result = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, helper.GetObjectCountSql());
				if((long)result == 0L) {
					NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, helper.ToSql());
				}
			}

			table = new NpgsqlTableDefinition(SiteManagementSchema, "maintenance_operations");
			table.AddColumn("operation_id", "serial", true);
			table.AddColumn("start_utc", "timestamp without time zone", false, "utcnow");
			table.AddColumn("end_utc", "timestamp without time zone", false, null, true);
			table.AddColumn("success", "boolean", false, null, true);
			table.AddColumn("operation", "citext", false, null, false);
			//If there are new columns on this specific table, they can go here.	
			CreateOrUpdateTableDefinition(table);

			// A post_install_items table that still has a task_type column is dropped and rebuilt
			// below with the current columns; any tasks it held are lost.
			if((long)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT Count(*) FROM information_schema.columns WHERE table_name = 'post_install_items' AND column_name = 'task_type'") != 0L) {
				NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "DROP TABLE site.post_install_items");
			}
			table = new NpgsqlTableDefinition(SiteManagementSchema, "post_install_items");
			table.AddColumn("post_install_item_id", "serial", true);
			table.AddColumn("schema", "citext", false, null);
			table.AddColumn("test_sql_continue_if_true", "citext", false, null);
			table.AddColumn("sql_to_execute", "citext", false, null);
			table.AddColumn("start_time", "timestamp without time zone", false, null, true);
			//If there are new columns on this specific table, they can go here.	
			CreateOrUpdateTableDefinition(table);

			table = new NpgsqlTableDefinition(SiteManagementSchema, "settings");
			table.AddColumn("setting_id", "serial", true);
			table.AddColumn("name", "citext", false, null, false);
			table.AddColumn("value", "citext", false, null, true);
			table.AddColumn("created_on_date", "timestamp without time zone", false, "now()");
			table.AddColumn("last_update_date", "timestamp without time zone", false, "now()");
			//If there are new columns on this specific table, they can go here.	
			CreateOrUpdateTableDefinition(table);
			{
				// Indexes settings.name, the column used to look up the Product Version row.
				NpgsqlDatabaseInstaller.IndexSqlHelper helper = new NpgsqlDatabaseInstaller.IndexSqlHelper(SiteManagementSchema, true, "settings", new string[] { "name" });
				var result = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, helper.GetObjectCountSql());
				if((long)result == 0L) {
					NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, helper.ToSql());
				}
			}

			table = new NpgsqlTableDefinition(SiteManagementSchema, "tables_requiring_regular_reindex");
			// schema_name and table_name form the key; being citext, they match case-insensitively
			// in ConfigureFrequentReindexForTable.
			table.AddColumn(new NpgsqlTableDefinition.ColumnOptions("schema_name", "citext") { IsKey = true });
			table.AddColumn(new NpgsqlTableDefinition.ColumnOptions("table_name", "citext") { IsKey = true });
			table.AddColumn("created_on", "timestamp without time zone", false, "now()");
			//If there are new columns on this specific table, they can go here.	
			CreateOrUpdateTableDefinition(table);

			table = new NpgsqlTableDefinition(SiteManagementSchema, "tables_to_exclude_from_reindex");
			table.AddColumn(new NpgsqlTableDefinition.ColumnOptions("schema_name", "citext") { IsKey = true });
			table.AddColumn(new NpgsqlTableDefinition.ColumnOptions("table_name", "citext") { IsKey = true });
			table.AddColumn("created_on", "timestamp without time zone", false, "now()");
			//If there are new columns on this specific table, they can go here.	
			CreateOrUpdateTableDefinition(table);


			//Foreign Keys
			NpgsqlDatabaseInstaller.ForeignKeySqlHelper foreignKey = null;

			// Links backups.operation_id to maintenance_operations; deleting or renumbering an
			// operation cascades to its backups.
			foreignKey = new NpgsqlDatabaseInstaller.ForeignKeySqlHelper(SiteManagementSchema, "backups", "maintenance_operations", "operation_id", "operation_id") {
				DeleteOption = NpgsqlDatabaseInstaller.ForeignKeySqlHelper.CascadeOptions.Cascade,
				UpdateOption = NpgsqlDatabaseInstaller.ForeignKeySqlHelper.CascadeOptions.Cascade
			};
			// Before the key exists, backups with no matching operation are deleted so that
			// creating the key does not fail on existing rows. Rows whose operation_id is null are
			// removed too, since the equality never matches null.
			if((long)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, foreignKey.GetObjectCountSql()) == 0L) {
				String sql = $@"DELETE FROM site.backups AS b WHERE NOT EXISTS (SELECT 1 FROM site.maintenance_operations AS o WHERE o.operation_id = b.operation_id)";
				NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, sql);
			}
			// Runs on every install; CreateForeignKey decides whether anything needs to change.
			CreateForeignKey(foreignKey);

		}
		private void UpdateTriggers() {
		}
		private void UpdateViews() {
		}
		/// <summary>
		/// Every function uses CREATE OR REPLACE, so each install rewrites the bodies to the
		/// versions below.
		/// </summary>
		private void UpdateProcedures() {
			// Purges expired locks before inserting, so an expired lock never blocks a new
			// acquire. The insert writes one fixed database value, so every lock row shares it.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.acquire_lock(
	prm_description public.CITEXT,
	prm_machine public.CITEXT,
	prm_process_name public.CITEXT,
	prm_process_id integer,
	prm_expiration_utc timestamp without time zone
	)
  RETURNS uuid AS
$BODY$
DECLARE
	v_lock_uid UUID;
BEGIN
	DELETE FROM site.locks
	WHERE expiration_utc < CAST(NOW() at time zone 'utc' as timestamp without time zone);

	INSERT INTO site.locks (database, machine, process_name, process_id, expiration_utc, description)
	VALUES ('meltavex', prm_machine, prm_process_name, prm_process_id, prm_expiration_utc, prm_description)
	RETURNING lock_uid INTO v_lock_uid;

	RETURN v_lock_uid;
END;
$BODY$
  LANGUAGE plpgsql;");

			// Same update as extend_lock_returns_affected but returns nothing; _ExtendLock calls
			// the other one so it can tell when no row matched.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.extend_lock(
	prm_lock_uid uuid,
	prm_expiration_utc timestamp without time zone
	)
  RETURNS void AS
$BODY$
BEGIN
	UPDATE site.locks SET expiration_utc = prm_expiration_utc
	WHERE lock_uid = prm_lock_uid;
END;
$BODY$
  LANGUAGE plpgsql;");
			// GET DIAGNOSTICS returns the number of rows the UPDATE changed, which _ExtendLock
			// checks.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.extend_lock_returns_affected(
	prm_lock_uid uuid,
	prm_expiration_utc timestamp without time zone
	)
    RETURNS integer AS
$BODY$
DECLARE
	affected_rows INTEGER;
BEGIN
	UPDATE site.locks SET expiration_utc = prm_expiration_utc
	WHERE lock_uid = prm_lock_uid;
	GET DIAGNOSTICS affected_rows = ROW_COUNT;
	RETURN affected_rows;
END;
$BODY$
  LANGUAGE plpgsql;");

			// Deletes by lock id only, whichever machine or process took the lock.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.release_lock(
	prm_lock_uid  uuid
	)
  RETURNS void AS
$BODY$
BEGIN
	DELETE FROM site.locks
	WHERE lock_uid = prm_lock_uid;
END;
$BODY$
  LANGUAGE plpgsql;");

			// Used by ReleaseCurrentLocks; the citext machine argument matches case-insensitively.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.release_lock_by_process_id(
	prm_machine public.CITEXT,
	prm_process_id integer
	)
  RETURNS void AS
$BODY$
BEGIN
	DELETE FROM site.locks
	WHERE machine = prm_machine AND process_id = prm_process_id;
END;
$BODY$
  LANGUAGE plpgsql;");

			// Used by BeginUpdate and ReleaseOldLocks.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.release_lock_by_process_name(
	prm_machine public.CITEXT,
	prm_process_name public.CITEXT
	)
  RETURNS void AS
$BODY$
BEGIN
	DELETE FROM site.locks
	WHERE machine = prm_machine AND process_name = prm_process_name;
END;
$BODY$
  LANGUAGE plpgsql;");

			// Inserts an operation with only its name and returns the new serial operation_id.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.maintenance_operations_insert(
	prm_operation public.CITEXT
	)
  RETURNS int AS
$BODY$
DECLARE
	v_operation_id int;
BEGIN
	INSERT INTO site.maintenance_operations (operation)
	VALUES (prm_operation)
	RETURNING operation_id INTO v_operation_id;

	RETURN v_operation_id;
END;
$BODY$
  LANGUAGE plpgsql;");

			// Returns the new backup_id; the archive time columns are left for a later update.
			NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $@"CREATE OR REPLACE FUNCTION site.backup_insert(
	prm_operation_id integer,
	prm_global_filename public.CITEXT,
	prm_data_filename public.CITEXT
	)
  RETURNS int AS
$BODY$
DECLARE
	v_backup_id int;
BEGIN
	INSERT INTO site.backups (operation_id, global_file, data_file)
	VALUES (prm_operation_id, prm_global_filename, prm_data_filename)
	RETURNING backup_id INTO v_backup_id;

	RETURN v_backup_id;
END;
$BODY$
  LANGUAGE plpgsql;");
		}
		/// <summary>
		/// Internal virtual hook, empty here, that runs after the functions are created and before
		/// the Product Version is written.
		/// </summary>
		internal virtual void UpdateData() {

		}

		/// <summary>
		/// Creates the table in the database if it does not exist, otherwise adds the columns that are missing.
		/// </summary>
		/// <param name="table"></param>
		private void CreateOrUpdateTableDefinition(NpgsqlTableDefinition table) {
			{
				// A zero count means the table is absent and is created with all its columns;
				// otherwise each column is checked on its own.
				var result = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, table.GetObjectCountSql());
				if((long)result == 0L) {
					NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, table.GetCreateTableSql());
				} else {
					// Only missing columns get an ALTER statement; existing columns are left
					// unchanged, even if their definition in code differs.
					foreach(var column in table.Columns) {
						var resultInner = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, column.GetObjectCountSql());
						if((long)resultInner == 0L) {
							NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, column.GetAlterTableSql());
						}
					}
				}
			}

		}
		/// <summary>
		/// Creates the foreign key in the database if it does not exist.
		/// </summary>
		/// <param name="fkHelper"></param>
		private void CreateForeignKey(NpgsqlDatabaseInstaller.ForeignKeySqlHelper fkHelper) {
			// The exact-match query runs only when a key with this name exists.
			bool found = (long)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, fkHelper.GetObjectCountSql()) != 0L;
			bool foundExact = found && (long)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, fkHelper.GetObjectCountExactMatchSql()) != 0L;
			// A key that exists with different settings is dropped and treated as missing, so it
			// is created again with the current cascade options.
			if(found && !foundExact) {
				NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, fkHelper.GetObjectDeleteSql());
				found = false;
			}
			if(!found) {
				NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, fkHelper.ToSql());
			}
		}
	}

	/// <summary>
	/// Holds one row of site.post_install_items. ID is the key that MarkTaskAsStarted and
	/// MarkTaskAsComplete use, and CheckShouldPerformSql comes from the test_sql_continue_if_true
	/// column.
	/// </summary>
	public class PostProcessTask {
		public Int32 ID { get; set; }
		public String CheckShouldPerformSql { get; set; }
		public String SqlToExecute { get; set; }
		public String Schema { get; set; }
	}
}
