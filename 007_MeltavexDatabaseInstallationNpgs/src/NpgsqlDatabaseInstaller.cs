/*
 * Brings a PostgreSQL schema up to a target version and records that version in the schema's
 * settings table. Derived classes supply the connection, schema name, target version and the
 * table, trigger, view, function and data steps. Update checks for standby and backup-server
 * state, creates the schema and extensions, and waits out any migration. It then runs the public
 * functions, cleanup and those steps in a fixed order, stores the version and grants read access.
 * The nested helpers turn index, foreign key and primary key definitions into create,
 * existence-check and drop statements, and the protected Create and Delete methods run those
 * checks first so repeated runs leave matching objects alone.
 */
using Meltavex.Data.Npgsql;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace Meltavex.DatabaseInstallation.Npgsql
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets an instance be used across application domain
    /// boundaries by reference. The nested helpers are Serializable, so they can cross such a
    /// boundary by value.
    /// </summary>
    public abstract class NpgsqlDatabaseInstaller : MarshalByRefObject
    {
        /// <summary>
        /// Base for the SQL helpers: it holds the schema and object name and shortens a name longer
        /// than the 63-character PostgreSQL identifier limit. Name is what new objects are created
        /// with. OldName is what the server keeps when it truncates the full name, so the lookups
        /// and drops in derived helpers check both.
        /// </summary>
        [Serializable]
        public abstract class DatabaseObjectSqlHelper
        {
            public readonly string Schema;
            public readonly string Name;
            public readonly string OldName;

            /// <summary>
            /// ToSql returns the statement that creates the object. GetObjectCountSql returns a
            /// query whose single value is the number of matching objects, which callers read as a
            /// long.
            /// </summary>
            public abstract string ToSql();
            public abstract string GetObjectCountSql();

            protected DatabaseObjectSqlHelper(string schema, string name)
            {
                OldName = Name = name;

                // Worked example: a 70-character name keeps its first 56 characters and gets 7 hex
                // characters appended, which gives exactly 63. Names of 63 characters or fewer
                // pass through unchanged, and Name and OldName stay equal.
                if (name.Length > 63)
                {
                    byte[] getHash(string message)
                    {
                        SHA256Managed hashstring = new SHA256Managed();
                        // Hashes the UTF-16 bytes of the full original name with SHA-256, so the
                        // suffix depends on every character, including the ones cut off by
                        // truncation.
                        var bytes = Encoding.Unicode.GetBytes(message);
                        return hashstring.ComputeHash(bytes);
                    }

                    // The 32 hash bytes become 64 lowercase hex characters. The substring then
                    // takes the 7 characters that start at index 56, which leaves out the final
                    // character.
                    var nameHash = BitConverter.ToString(getHash(Name)).Replace("-", "").ToLower();
                    nameHash = nameHash.Substring(nameHash.Length - 8, 7);
                    Name = name.Substring(0, 56) + nameHash;
                    // The trace line records both the original name and the shortened one.
                    System.Diagnostics.Trace.WriteLine($"Hash name of object {name} to be 63 characters max. {Name}");
                    OldName = name.Substring(0, 63);
                }

                Schema = schema;
            }
        }

        /// <summary>
        /// An index over a text-search vector built from the columns. It is never unique, and it
        /// ignores per-column sort directions because it overrides the column clause.
        /// </summary>
        [Serializable]
        public class FullTextSearchIndexSqlHelper : IndexSqlHelper
        {
            public static string Language => "english";

            public FullTextSearchIndexSqlHelper(string schema, string table, bool dataIsStatic, params string[] columns) : base(schema, false, table, columns)
            {
                // Static data gets a GIN index and other data a GiST index. Either choice replaces
                // BTree, the enum default the field would otherwise keep.
                IndexType = dataIsStatic ? IndexTypes.Gin : IndexTypes.Gist;
            }

            protected override string GetColumnClause()
            {
                // The columns are concatenated with the text operator inside one to_tsvector call.
                // For example, columns title and body give to_tsvector('english', title || body).
                return $"to_tsvector('{Language}', {string.Join(" || ", Columns)})";
            }
        }

        /// <summary>
        /// Builds a CREATE INDEX statement named from the table, the columns and the uniqueness
        /// flag. The sort direction of each column is kept in _columnOrder.
        /// </summary>
        [Serializable]
        public class IndexSqlHelper : DatabaseObjectSqlHelper
        {
            /// <summary>
            /// When left unset this is BTree, the first enum member. ToSql writes it in lower case
            /// as the index access method.
            /// </summary>
            public IndexTypes IndexType;
            protected const string IndexFormatTemplate = "{0}_{1}_{2}";
            public readonly string Table;
            public readonly bool Unique;
            /// <summary>
            /// Maps each column expression to true for ascending. Dictionary.Add throws
            /// ArgumentException if the same column is passed twice.
            /// </summary>
            readonly Dictionary<string, bool> _columnOrder = new Dictionary<string, bool>();

            /// <summary>
            /// The name is computed before the base constructor runs, so an index name over 63
            /// characters is shortened there like any other.
            /// </summary>
            public IndexSqlHelper(string schema, bool unique, string table, params string[] columns) : base(schema, CreateIndexName(unique, table, columns))
            {
                Unique = unique;
                // The value "0" means no FILLFACTOR clause. ToSql emits the clause only for a
                // positive integer.
                FillFactor = "0";
                Table = table;
                foreach (string column in columns)
                {
                    _columnOrder.Add(column, true);
                }
            }

            /// <summary>
            /// A COALESCE expression contributes the column inside it to the name. Example: table
            /// users with columns "COALESCE(name, '')" and "id", not unique, gives start 9 and
            /// length 13 - 9 = 4, so the name is users_name_id_index.
            /// </summary>
            static string CreateIndexName(bool unique, string table, params string[] columns)
            {
                List<string> strColumns = new List<string>();
                foreach (var column in columns)
                {
                    if (column.Contains("COALESCE"))
                    {
                        int start = column.LastIndexOf('(') + 1;
                        // end holds a length, not a position. It is measured from start to the
                        // first comma if there is one, otherwise to the first closing parenthesis.
                        int end = (column.IndexOf(',') > 0 ? column.IndexOf(',') : column.IndexOf(')')) - start;
                        strColumns.Add(column.Substring(start, end).Trim());
                    }
                    else
                    {
                        strColumns.Add(column);
                    }
                }

                return string.Format(IndexFormatTemplate, table, string.Join("_", strColumns), unique ? "unique_index" : "index");
            }

            protected string[] Columns => _columnOrder.Keys.ToArray();
            public string FillFactor { get; set; }

            /// <summary>
            /// Only columns given to the constructor can be changed. Passing false makes
            /// GetColumnClause append desc to that column.
            /// </summary>
            public void SetColumnOrderDirection(string columnName, bool ascending)
            {
                if (_columnOrder.ContainsKey(columnName))
                {
                    _columnOrder[columnName] = ascending;
                }
                else
                {
                    throw new NotSupportedException("The specified column does not exist in the definition for this index.");
                }
            }
            /// <summary>
            /// A SQL where clause specifying the inclusion/exclusion of certain rows from the index.
            /// </summary>
            public string WhereClause { get; set; }

            /// <summary>
            /// CreateIndex sets this when it defers the build, so the queued statement carries
            /// CONCURRENTLY.
            /// </summary>
            internal bool UseConcurrentOption { get; set; }

            /// <remarks>
            /// about postgres fill factor https://www.postgresql.org/docs/10/static/sql-createtable.html
            /// </remarks>
            public override string ToSql()
            {
                string strUnique = Unique ? "UNIQUE " : string.Empty;
                string strFillFactor = null;
                string strConcurrent = UseConcurrentOption ? " CONCURRENTLY" : string.Empty;
                // A null or non-numeric FillFactor leaves strFillFactor null, which interpolates
                // as nothing. Zero or a negative number gives an empty clause, and 90 gives WITH
                // (FILLFACTOR=90).
                if (int.TryParse(FillFactor, out int fillFactor))
                {
                    strFillFactor = fillFactor > 0 ? $" WITH (FILLFACTOR={fillFactor})" : string.Empty;
                }

                string method = IndexType.ToString().ToLowerInvariant();
                // Worked example: "active = true" becomes "\n WHERE active = true". A clause that
                // already starts with WHERE, in any letter case, is used as given after trimming,
                // and a blank clause adds nothing.
                var condition = string.IsNullOrWhiteSpace(WhereClause) ? null : WhereClause.Trim();
                if (condition != null && !condition.StartsWith("WHERE", StringComparison.InvariantCultureIgnoreCase))
                {
                    condition = "WHERE " + condition;
                }
                if (condition != null)
                {
                    condition = "\n " + condition;
                }

                // Example output: for a unique index on column email of table users in schema app,
                // this gives CREATE UNIQUE INDEX users_email_unique_index ON app.users USING btree
                // (email).
                return $"CREATE {strUnique}INDEX{strConcurrent} {Name} ON {Schema}.{Table} USING {method} ({GetColumnClause()}) {strFillFactor}{condition}";
            }
            public override string GetObjectCountSql()
            {
                // Matches either form of the name within the schema, so an index created under the
                // truncated OldName counts as existing.
                return $"SELECT COUNT(*) FROM pg_indexes WHERE (indexname = '{OldName}' OR indexname = '{Name}') AND schemaname = '{Schema}'";
            }

            public string GetObjectExistsSql()
            {
                // Returns a boolean rather than a count, and CreateIndex casts the result straight
                // to bool.
                return $"SELECT CASE WHEN COUNT(*) > 0 THEN TRUE ELSE FALSE END FROM pg_indexes WHERE (indexname = '{OldName}' OR indexname = '{Name}') AND schemaname = '{Schema}'";
            }

            public string GetObjectDoesNotExistSql()
            {
                // The inverse of the existence check. It is stored as the test query of a deferred
                // task and is true for as long as the index is still missing.
                return $"SELECT CASE WHEN COUNT(*) > 0 THEN FALSE ELSE TRUE END FROM pg_indexes WHERE (indexname = '{OldName}' OR indexname = '{Name}') AND schemaname = '{Schema}'";
            }

            public string GetDropObjectSql()
            {
                // Drops both possible names. IF EXISTS keeps either statement from failing when
                // only one of them exists or when both names are the same.
                return $"DROP INDEX IF EXISTS {Schema}.{OldName}; DROP INDEX IF EXISTS {Schema}.{Name}";
            }

            /// <summary>
            /// Produces a comma-separated list. For example, name ascending and id descending give
            /// "name,id desc".
            /// </summary>
            protected virtual string GetColumnClause()
            {
                List<string> columnClause = new List<string>();
                foreach (string columnName in _columnOrder.Keys)
                {
                    string statement = columnName;
                    if (!_columnOrder[columnName])
                    {
                        statement += " desc";
                    }

                    columnClause.Add(statement);
                }
                return string.Join(",", columnClause);
            }

            /// <summary>
            /// Lower-cased, these enum names are the PostgreSQL access methods btree, gin and gist.
            /// </summary>
            public enum IndexTypes
            {
                BTree,
                Gin,
                Gist
            }
        }

        /// <summary>
        /// Builds an ALTER TABLE ... ADD CONSTRAINT FOREIGN KEY statement and the queries that find
        /// an existing constraint, by name alone or by name together with its actions.
        /// </summary>
        [Serializable]
        public class ForeignKeySqlHelper : DatabaseObjectSqlHelper
        {
            /// <summary>
            /// Both actions default to NoAction, and for NoAction ToSql writes no ON clause, which
            /// leaves the server default in place.
            /// </summary>
            public CascadeOptions DeleteOption;
            public CascadeOptions UpdateOption;
            public readonly string OnTable;
            public string[] LocalColumns;
            public readonly string ReferencesTable;
            public string[] ReferencesColumns;

            /// <summary>
            /// The short constructors name the constraint fk_{onTable}_{referencesTable} from the
            /// table names exactly as passed, before any schema prefix is added. When one column is
            /// given, it is used on both sides.
            /// </summary>
            public ForeignKeySqlHelper(string schema, string onTable, string referencesTable, string column) : this(schema, $"fk_{onTable}_{referencesTable}", onTable, referencesTable, new[] { column }, new[] { column }, CascadeOptions.NoAction, CascadeOptions.NoAction) { }

            public ForeignKeySqlHelper(string schema, string onTable, string referencesTable, CascadeOptions updateOption, CascadeOptions deleteOption, string column) : this(schema, $"fk_{onTable}_{referencesTable}", onTable, referencesTable, new[] { column }, new[] { column }, updateOption, deleteOption) { }

            public ForeignKeySqlHelper(string schema, string onTable, string referencesTable, string localColumn, string referencesColumn) : this(schema, $"fk_{onTable}_{referencesTable}", onTable, referencesTable, new[] { localColumn }, new[] { referencesColumn }, CascadeOptions.NoAction, CascadeOptions.NoAction) { }

            public ForeignKeySqlHelper(string schema, string onTable, string referencesTable, string[] localColumns, string[] referencesColumns, CascadeOptions updateOption, CascadeOptions deleteOption) : this(schema, $"fk_{onTable}_{referencesTable}", onTable, referencesTable, localColumns, referencesColumns, updateOption, deleteOption) { }

            protected ForeignKeySqlHelper(string schema, string name, string onTable, string referencesTable, string[] localColumns, string[] referencesColumns, CascadeOptions updateOption, CascadeOptions deleteOption) : base(schema, name)
            {
                DeleteOption = deleteOption;
                UpdateOption = updateOption;

                // A table name without a dot is placed in the helper's schema, so orders with
                // schema app becomes app.orders. A dotted name is kept as given.
                if (!onTable.Contains("."))
                {
                    onTable = schema + "." + onTable;
                }
                OnTable = onTable;

                LocalColumns = localColumns;
                if (!referencesTable.Contains("."))
                {
                    referencesTable = schema + "." + referencesTable;
                }
                ReferencesTable = referencesTable;
                ReferencesColumns = referencesColumns;
            }

            public override string ToSql()
            {
                string updateClause = "ON UPDATE ";
                string deleteClause = "ON DELETE ";
                // A null ReferencesColumns falls back to LocalColumns, and the assignment remains
                // in the field after ToSql returns.
                if (ReferencesColumns == null)
                {
                    ReferencesColumns = LocalColumns;
                }

                // Only the non-default actions produce text. NoAction, and any value outside the
                // enum, clear the clause entirely.
                switch (DeleteOption)
                {
                    case CascadeOptions.SetNull:
                        deleteClause += "SET NULL ";
                        break;
                    case CascadeOptions.Cascade:
                        deleteClause += "CASCADE ";
                        break;
                    case CascadeOptions.SetDefault:
                        deleteClause += "SET DEFAULT ";
                        break;
                    case CascadeOptions.NoAction:
                    default:
                        deleteClause = string.Empty;
                        break;
                }

                switch (UpdateOption)
                {
                    case CascadeOptions.SetNull:
                        updateClause += "SET NULL ";
                        break;
                    case CascadeOptions.Cascade:
                        updateClause += "CASCADE ";
                        break;
                    case CascadeOptions.SetDefault:
                        updateClause += "SET DEFAULT ";
                        break;
                    case CascadeOptions.NoAction:
                    default:
                        updateClause = string.Empty;
                        break;
                }

                // Example: app.orders(customer_id) referencing app.customers(customer_id) with a
                // Cascade delete ends in "REFERENCES app.customers (customer_id) ON DELETE CASCADE
                // ".
                return $"ALTER TABLE {OnTable} ADD CONSTRAINT {Name} FOREIGN KEY ({string.Join(",", LocalColumns)}) REFERENCES {ReferencesTable} ({string.Join(",", ReferencesColumns)}) {deleteClause}{updateClause}";
            }

            public override string GetObjectCountSql()
            {
                // Counts constraints of any type under either name in the schema. CreateForeignKey
                // uses this to learn whether anything with that name exists at all.
                return $"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE (CONSTRAINT_NAME = '{OldName}' OR CONSTRAINT_NAME = '{Name}') AND CONSTRAINT_SCHEMA = '{Schema}'";
            }

            public string GetObjectCountExactMatchSql()
            {
                // Matches only foreign keys (contype 'f') under either name whose update and
                // delete action codes equal the configured ones. It does not compare columns or
                // referenced tables, and it does not filter by schema.
                return $"SELECT COUNT(*) FROM pg_constraint c LEFT JOIN pg_class t ON c.conrelid  = t.oid WHERE c.contype = 'f' and (c.conname = '{OldName}' OR c.conname = '{Name}') AND c.confupdtype = '{ConvertConstraintOption(UpdateOption)}' AND c.confdeltype = '{ConvertConstraintOption(DeleteOption)}'";
            }

            public string GetObjectDeleteSql()
            {
                // CASCADE also drops objects that depend on the constraint. Both names are
                // dropped, as in the index helper.
                return $"ALTER TABLE {OnTable} DROP CONSTRAINT IF EXISTS {OldName} CASCADE; ALTER TABLE {OnTable} DROP CONSTRAINT IF EXISTS {Name} CASCADE";
            }

            /// <summary>
            /// Maps each option to the single-letter action code stored in pg_constraint: a for no
            /// action, c for cascade, n for set null and d for set default. The letter 'z' matches
            /// no code, so an unknown option never counts as an exact match.
            /// </summary>
            private char ConvertConstraintOption(CascadeOptions option)
            {
                switch (option)
                {
                    case CascadeOptions.NoAction:
                        return 'a';
                    case CascadeOptions.Cascade:
                        return 'c';
                    case CascadeOptions.SetNull:
                        return 'n';
                    case CascadeOptions.SetDefault:
                        return 'd';
                    default:
                        return 'z';
                }
            }

            public enum CascadeOptions
            {
                NoAction,
                SetNull,
                Cascade,
                SetDefault
            }
        }

        /// <summary>
        /// A primary key helper whose constraint name is given explicitly rather than derived from
        /// the table.
        /// </summary>
        [Serializable]
        public class PrimaryKeySqlHelper : DatabaseObjectSqlHelper
        {
            public readonly string Table;
            private readonly string[] _columns;
            public bool Clustered;

            public PrimaryKeySqlHelper(string schema, string name, string table, params string[] columns) : base(schema, name)
            {
                Table = table;
                _columns = columns;
            }

            public override string ToSql()
            {
                // When Clustered is set, a second statement marks the key's index as the table's
                // clustering index. The table name is written exactly as given, with no schema
                // prefix added.
                string strClustered = Clustered ? $"; ALTER TABLE {Table} CLUSTER ON {Name}" : string.Empty;
                return $"ALTER TABLE {Table} ADD CONSTRAINT {Name} PRIMARY KEY ({string.Join(",", _columns)}){strClustered}";
            }

            public override string GetObjectCountSql()
            {
                // Restricts the count to PRIMARY KEY constraints in the schema under either name.
                return $"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE (CONSTRAINT_NAME = '{OldName}' OR CONSTRAINT_NAME = '{Name}') AND CONSTRAINT_TYPE = 'PRIMARY KEY' AND CONSTRAINT_SCHEMA = '{Schema}'";
            }
        }

        internal const string ProductVersionSettingName = "Product Version";
        /// <summary>
        /// Takes up to three leading dotted numbers from the server's version text. For example,
        /// "10.5 (extra text)" gives "10.5".
        /// </summary>
        private const string _PostgresVersionParseRegex = "^\\d+(\\.\\d+){0,2}";
        private const string _SiteManagementStr = "Site Management";
        /// <summary>
        /// During Update, servers older than 10.0 also get the tsearch2 extension.
        /// </summary>
        public static readonly Version TSearchVersionLimit = new Version(10, 0);
        /// <summary>
        /// Cache for PostgreSqlVersion, filled on the first successful read.
        /// </summary>
        private Version _postgreSqlVersion;

        /// <summary>
        /// Row-count threshold that CreateIndex compares with the planner's estimate. Above it,
        /// non-unique indexes are deferred. Derived classes may change it.
        /// </summary>
        protected int CreateIndexNowMaxAllowedRows { get; set; } = 50000;

        protected abstract string SchemaName { get; }
        protected abstract string ConnectionString { get; }
        protected abstract Version Version { get; }
        protected abstract bool IsMain { get; }
        protected abstract string ProductName { get; }

        /// <summary>
        /// Update calls these hooks in order: UpdateTables, UpdateTriggers, UpdateViews,
        /// UpdateFunctions and UpdateData, each one followed by a progress message.
        /// </summary>
        protected abstract void UpdateTables();
        protected abstract void UpdateTriggers();
        protected abstract void UpdateViews();
        protected abstract void UpdateFunctions();
        protected abstract void UpdateData();

        /// <summary>
        /// Receives every progress message and, when DebugMode is on, the text of each statement
        /// run through ExecuteNonQuery or ExecuteScalar.
        /// </summary>
        public event EventHandler<ProgressionEventArgs2> ProgressNotification;

        protected virtual void Notify(string message)
        {
            ProgressNotification?.Invoke(this, new ProgressionEventArgs2(message));
        }

        /// <summary>
        /// When false, Update on a server detected as a backup waits for the active server rather
        /// than running the steps itself.
        /// </summary>
        protected virtual bool RunOnBackupServers => false;

        public bool DebugMode { get; set; }
        /// <summary>
        /// Hook run before UpdateTables. It does nothing by default.
        /// </summary>
        protected virtual void CleanupTableRecords()
        {

        }

        protected Version DatabaseVersion
        {
            get
            {
                try
                {
                    // A missing row or a SQL NULL value gives null. The value must be a version
                    // string of two to four numbers, because a parse failure is not an
                    // NpgsqlException and would escape the getter.
                    object result = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $"SELECT value FROM {SchemaName}.settings WHERE name = '{ProductVersionSettingName}'");
                    return result == null || result == DBNull.Value ? null : new Version((string)result);
                }
                catch (NpgsqlException)
                {
                    // this happens when the schema doesn't exist yet
                }
                return null;
            }
            private set
            {
                // COALESCE makes an existing row with a NULL value read as 1.0.0.0. That row
                // counts as present, so it is raised rather than inserted a second time.
                object result = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, $"SELECT COALESCE(value, '1.0.0.0') FROM {SchemaName}.settings WHERE name = '{ProductVersionSettingName}'");
                if (result == null || result == DBNull.Value)
                {
                    // The record doesn't exist yet.  Let's create it.
                    NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, $"INSERT INTO {SchemaName}.settings (name, value) Values ('{ProductVersionSettingName}','{value}')");
                    Notify($"The setting \"{ProductVersionSettingName}\" has been initialized to {value}");
                }
                else
                {
                    // The record does exist, but only if we need to set the version to something higher than it already is
                    Version currentVersionInDatabase = new Version(result as string);
                    // The stored version only ever moves up. Setting 2.0 while 2.1 is stored does
                    // nothing and sends no message.
                    if (value > currentVersionInDatabase)
                    {
                        NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, $"UPDATE {SchemaName}.settings SET value = '{value}' WHERE name = '{ProductVersionSettingName}'");
                        Notify($"The setting \"{ProductVersionSettingName}\" has been set to {value}");
                    }
                }
            }
        }

        protected Version PostgreSqlVersion
        {
            get
            {
                try
                {
                    // The server is queried once per instance. A failed query returns null without
                    // caching anything, so the next read tries again.
                    if (_postgreSqlVersion == null)
                    {
                        _postgreSqlVersion = Version.Parse(Regex.Match((string)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "show server_version;"), NpgsqlDatabaseInstaller._PostgresVersionParseRegex).Value);
                    }

                    return _postgreSqlVersion;
                }
                catch (NpgsqlException)
                {
                }

                return null;
            }
            private set
            {
                try
                {
                    // Queries the server whatever the cache holds. Any exception leaves the
                    // previously cached value in place.
                    _postgreSqlVersion = Version.Parse(Regex.Match((string)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "show server_version;"), NpgsqlDatabaseInstaller._PostgresVersionParseRegex).Value);
                }
                catch
                {
                }
            }
        }

        public Version GetDatabaseVersionOrDefault()
        {
            return GetDatabaseVersionOrDefault(new Version(0, 0, 0, 0));
        }

        public Version GetDatabaseVersionOrDefault(Version defaultVersion)
        {
            return DatabaseVersion ?? defaultVersion;
        }

        /// <summary>
        /// When set, Update runs even if the stored version is already current. It also stops
        /// requiring that the stored version equal Version at the end.
        /// </summary>
        protected bool SkipVersionCheck { get; set; }

        public void Update()
        {
            Notify($"Starting {SchemaName} schema update for {(IsMain ? "Main" : "Local")} database of {new NpgsqlConnectionStringBuilder(ConnectionString).Host} host.");
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new InvalidOperationException("An Install cannot be performed because the Connection String does not have a value.");
            }
            if (string.IsNullOrEmpty(SchemaName))
            {
                throw new InvalidOperationException("An Install cannot be performed because the database does not have a name.");
            }
            if (Version == null)
            {
                throw new NotSupportedException("An Install cannot be performed because Version is null.");
            }

            // A server in recovery cannot take writes, so this run stops before changing anything.
            if (GetInStandBy())
            {
                Notify("The database is in recovery mode and will be updated via database replication.");
                return;
            }


            //make sure the schema exists
            object schemaExists = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT nspname FROM pg_namespace WHERE nspname = '" + SchemaName + "'");
            // ExecuteScalar gives null when no row matches, so either null or DBNull means the
            // schema does not exist yet.
            if (schemaExists == null || schemaExists == DBNull.Value)
            {
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, $"CREATE schema {SchemaName}");
                Notify($"Schema {SchemaName} created");
            }

            Version currentVersion = GetDatabaseVersionOrDefault();

            // A backup server that is behind polls every five seconds until the active server has
            // stored a version at least equal to Version. It then returns without running any step
            // itself.
            if (!RunOnBackupServers && IsBackupServer())
            {
                if (currentVersion >= Version)
                {
                    return;
                }

                // Back up server... Wait until the active server updates the database.
                for (Version loopVersion = currentVersion; loopVersion < Version; loopVersion = GetDatabaseVersionOrDefault())
                {
                    Notify("Waiting for active server to update the database.");
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }

                return;
            }

            // DatabaseVersion is read again here. When no version is stored it is null, and
            // Version <= null is false, so the update goes ahead.
            if (!SkipVersionCheck && currentVersion != null && Version <= DatabaseVersion)
            {
                Notify("The schema is already up to date.");
                return;
            }

            if (DatabaseVersion != null)
            {
                Notify($"The starting version of the {SchemaName} schema is {DatabaseVersion}");
            }

            //get the Postgres version in Major.Minor.Build format
            Version currentPostgresVersion = Version.Parse(Regex.Match((string)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "show server_version;"), _PostgresVersionParseRegex).Value);

            // install required extensions
            if (0 < (long)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT COUNT(*) from pg_tables WHERE schemaname = 'pg_catalog' AND tablename = 'pg_extension'"))
            {
                // Extensions are created only when the pg_extension catalog table exists. IF NOT
                // EXISTS turns each statement into a no-op on later runs.
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS citext SCHEMA public");
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS \"uuid-ossp\" SCHEMA public");
                // The server version was parsed directly rather than through PostgreSqlVersion, so
                // a failure there throws instead of yielding null.
                if (currentPostgresVersion < TSearchVersionLimit)
                {
                    NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS tsearch2 SCHEMA public");
                }
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS pg_trgm SCHEMA public");
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS btree_gin SCHEMA public");
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS btree_gist SCHEMA public");
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS dblink SCHEMA public");
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "CREATE EXTENSION IF NOT EXISTS fuzzystrmatch SCHEMA public");

                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();
                    // ReloadTypes refreshes Npgsql's type information so that types added by the
                    // extensions, such as citext, are known to the connections that follow.
                    connection.ReloadTypes();
                }
            }

            // Waits in one-minute steps for as long as a public.migration table exists.
            while (GetIsMigrating())
            {
                Notify("Waiting for migration to finish...");
                Thread.Sleep(TimeSpan.FromMinutes(1));
            }

            SiteManagementHelper sitemanagementHelper = null;

            if (ProductName == _SiteManagementStr)
            {
                // This must be called before doing the table updates.  If not, there is the possibility
                // that we create new columns to not contain data.
                sitemanagementHelper = new SiteManagementHelper(ConnectionString);
                // The helper exists only when ProductName equals _SiteManagementStr. The finally
                // block checks the same condition before it calls UpdateComplete.
                sitemanagementHelper.BeginUpdate(SkipVersionCheck, Version);
            }

            bool productVersionUpdated = false;

            try
            {
                // The public helper functions are created before any derived step, so those steps
                // can rely on them.
                UpdatePublicFunctions();

                CleanupTableRecords();
                Notify("Unwanted Table records are cleaned up.");

                UpdateTables();
                Notify("Tables are up to date.");

                UpdateTriggers();
                Notify("Triggers are up to date.");

                UpdateViews();
                Notify("Views are up to date.");

                UpdateFunctions();
                Notify("Functions are up to date.");

                UpdateData();
                Notify("Data is up to date.");

                // Goes through the DatabaseVersion setter, which only raises the stored value. The
                // read-back below therefore fails when a newer version was already stored or when
                // nothing was written.
                DatabaseVersion = Version;
                Version dbVersion = Version.Parse((string)ExecuteScalar($"SELECT value FROM {SchemaName}.settings WHERE name = '{ProductVersionSettingName}'"));
                if (!SkipVersionCheck && dbVersion != Version)
                {
                    // Both versions are carried in the exception's Data for whoever logs it.
                    throw new Exception("The product version has not been updated.")
                    {
                        Data = { ["Expected Version"] = Version, ["Version in Db"] = dbVersion }
                    };
                }

                // productVersionUpdated is set only after the permissions succeed, so
                // UpdateComplete receives false whenever anything in the try block throws.
                UpdatePermissions();
                productVersionUpdated = true;

                Notify($"The {SchemaName} schema has been successfully updated for {(IsMain ? "Main" : "Local")} database of {new NpgsqlConnectionStringBuilder(ConnectionString).Host} host.");
            }
            finally
            {
                // Runs even when a step throws, and tells the helper whether the whole update
                // finished.
                if (ProductName == _SiteManagementStr)
                {
                    sitemanagementHelper.UpdateComplete(productVersionUpdated);
                }
            }
        }

        private void UpdatePermissions()
        {
            // Grants read access only when a non-superuser role named meltavex exists.
            if ((long)ExecuteScalar("SELECT COUNT(*) FROM pg_roles WHERE rolname = 'meltavex' AND rolsuper = false") > 0)
            {
                // The default-privileges statement extends read access to tables that the current
                // role later creates in the schema.
                ExecuteNonQuery("GRANT USAGE ON SCHEMA " + SchemaName + " to meltavex;");
                ExecuteNonQuery("GRANT SELECT ON ALL TABLES IN SCHEMA " + SchemaName + " TO meltavex;");
                ExecuteNonQuery("ALTER DEFAULT PRIVILEGES IN SCHEMA " + SchemaName + " GRANT SELECT ON TABLES TO meltavex;");
            }
        }

        private void UpdatePublicFunctions()
        {
            // public.utcnow returns the current time converted to UTC as a timestamp without time
            // zone. CREATE OR REPLACE lets this run on every update.
            ExecuteNonQuery(@"CREATE OR REPLACE FUNCTION public.utcnow() RETURNS timestamp AS
$BODY$
DECLARE v_out timestamp;
BEGIN
	SELECT timezone('UTC'::text, now()) INTO v_out;
	RETURN v_out;
END;
$BODY$
  LANGUAGE plpgsql VOLATILE");

            Version psqlVersion = PostgreSqlVersion;
            // Only servers from 9.0 through 9.4 get the replacement function.
            if (psqlVersion.Major == 9 && psqlVersion.Minor < 5)
            {
                ExecuteNonQuery(@"-- The array_position function was added in Postgres 9.5.
-- For older versions, we can get the same behavior with this function.
CREATE OR REPLACE FUNCTION public.array_position(arr ANYARRAY, elem ANYELEMENT, pos INTEGER default 1) returns INTEGER
language sql
as $BODY$
select row_number::INTEGER
from (
    select unnest, row_number() over ()
    from ( select unnest(arr) ) t0
) t1
where row_number >= greatest(1, pos)
    and (case when elem is null then unnest is null else unnest = elem end)
limit 1;
$BODY$;");
            }
        }

        /// <summary>
        /// Creates a missing table in a single statement. For an existing table it renames, drops
        /// and adds columns and repairs a serial column's sequence, so running it again changes
        /// nothing further.
        /// </summary>
        protected void CreateOrUpdateTableDefinition(NpgsqlTableDefinition table)
        {
            // if the table doesn't exist, create it and all columns
            if ((long)ExecuteScalar(table.GetObjectCountSql()) == 0)
            {
                ExecuteNonQuery(table.GetCreateTableSql());
            }
            else
            {
                // Rename the specified columns
                foreach (KeyValuePair<string, string> col in table.ColumnsToRename)
                {
                    // A rename runs only while the old column still exists, so a second run skips
                    // renames that were already done.
                    string renameColumnCountSql = string.Concat("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE table_schema = '", table.Schema, "' AND table_name = '", table.Table, "' AND column_name = '", col.Key, "'");
                    if ((long)ExecuteScalar(renameColumnCountSql) != 0)
                    {
                        ExecuteNonQuery(string.Concat("ALTER TABLE ", table.Schema, ".", table.Table, " RENAME COLUMN ", col.Key, " TO ", col.Value, ";"));
                    }
                }

                // Remove the specified columns
                foreach (string col in table.ColumnsToDelete)
                {
                    // IF EXISTS lets the drop repeat without failing, and CASCADE also removes
                    // objects that depend on the column.
                    ExecuteNonQuery(string.Concat("ALTER TABLE ", table.Schema, ".", table.Table, " DROP COLUMN IF EXISTS ", col, " CASCADE;"));
                }

                // if the table exists, (if not done above), create each column, one at a time.
                NpgsqlColumnDefinition seqCol = null;
                foreach (NpgsqlColumnDefinition column in table.Columns)
                {
                    // If several columns have serial types, the last one listed is the one whose
                    // sequence gets checked.
                    if (column.DbTypeName.Equals("serial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        seqCol = column;
                    }
                    else if (column.DbTypeName.Equals("bigserial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        seqCol = column;
                    }
                    else if (column.DbTypeName.Equals("smallserial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        seqCol = column;
                    }

                    // Each column is added in its own statement, and only when it is absent.
                    // Existing columns are not altered to match the definition.
                    if ((long)ExecuteScalar(column.GetObjectCountSql()) == 0)
                    {
                        ExecuteNonQuery(column.GetAlterTableSql());
                    }
                }

                //if the table has an auto-increment column, make sure it's configured that way
                if (seqCol != null)
                {
                    // table_column_seq is the name PostgreSQL gives a serial column's sequence, so
                    // a sequence created together with the table is found here.
                    string seqname = seqCol.Table + "_" + seqCol.Column + "_seq";

                    //if the sequence doesn't exist, create it.
                    string seqObjectCount = string.Concat("SELECT COUNT(*) FROM INFORMATION_SCHEMA.SEQUENCES WHERE SEQUENCE_SCHEMA = '", seqCol.Schema, "' AND SEQUENCE_NAME = '", seqname, "'");
                    if ((long)ExecuteScalar(seqObjectCount) == 0)
                    {
                        // The new sequence starts past the current data: a maximum of 41 gives
                        // START 42, and an empty table gives START 1.
                        object seqMaxValueResult = ExecuteScalar(string.Format("SELECT COALESCE(max({2}),0) FROM {0}.{1}", seqCol.Schema, seqCol.Table, seqCol.Column));
                        long seqMaxValue;
                        // max returns a boxed int for an integer column and a boxed long for a
                        // bigint column, so each case is unboxed separately.
                        if (seqMaxValueResult is int)
                        {
                            seqMaxValue = (int)seqMaxValueResult;
                        }
                        else
                        {
                            seqMaxValue = (long)seqMaxValueResult;
                        }
                        seqMaxValue += 1;

                        ExecuteNonQuery(string.Format("CREATE SEQUENCE {0}.{1} INCREMENT 1 START {2} CACHE 1;", seqCol.Schema, seqname, seqMaxValue));
                    }

                    //ensure the sequence is configured for the column
                    string seqDefaultSql = string.Concat("SELECT column_default FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '", seqCol.Schema, "' AND TABLE_NAME = '", seqCol.Table, "' AND COLUMN_NAME = '", seqCol.Column, "'");
                    object seqDefaultValue = ExecuteScalar(seqDefaultSql);
                    // The default is set only when the column has none, so any existing default is
                    // left unchanged.
                    if (seqDefaultValue == null || seqDefaultValue == DBNull.Value || string.IsNullOrWhiteSpace(seqDefaultValue.ToString()))
                    {
                        ExecuteNonQuery("ALTER TABLE " + seqCol.Schema + "." + seqCol.Table + " ALTER COLUMN " + seqCol.Column + " SET DEFAULT nextval('" + seqCol.Schema + "." + seqname + "'::regclass);");
                    }

                }
            }

            // Runs for both new and existing tables whenever a frequent-reindex value is set,
            // whether true or false.
            if (table.RequiresFrequentReindexing != null)
            {
                // This function checks to see if the frequent reindex flag is set,
                // and the table is already configured, and if not, updates the table
                // with the settings.
                SiteManagementHelper helper = new SiteManagementHelper(ConnectionString);
                helper.ConfigureFrequentReindexForTable(table);
            }
        }

        /// <summary>
        /// Keeps an existing constraint only when its name and actions both match. Any other
        /// constraint under either name is dropped and created again.
        /// </summary>
        protected void CreateForeignKey(ForeignKeySqlHelper fkHelper)
        {
            bool exists = (long)ExecuteScalar(fkHelper.GetObjectCountSql()) != 0;

            bool exactMatch = exists && (long)ExecuteScalar(fkHelper.GetObjectCountExactMatchSql()) != 0;

            if (exists && !exactMatch)
            {
                //there is a Foreign Key with the specified name, but its configuration is different than what's required.  Drop it and re-create it.
                ExecuteScalar(fkHelper.GetObjectDeleteSql());
                exists = false;
            }

            if (!exists)
            {
                ExecuteNonQuery(fkHelper.ToSql());
            }
        }

        protected void CreateIndex(IndexSqlHelper indexHelper)
        {
            // An existing index under either name ends the call with nothing changed.
            if ((bool)ExecuteScalar(indexHelper.GetObjectExistsSql()))
            {
                return;
            }

            // Example: with the default threshold, a non-unique index on a table estimated at
            // 80000 rows is queued as a post-install task using CONCURRENTLY. At 30000 rows, or
            // for any unique index, it is built immediately.
            if (!indexHelper.Unique && CreateIndexNowMaxAllowedRows < GetEstimatedRowCount(indexHelper.Table))
            {
                indexHelper.UseConcurrentOption = true;
                CreatePostInstallTask(indexHelper.GetObjectDoesNotExistSql(), indexHelper.ToSql());
                return;
            }

            ExecuteNonQuery(indexHelper.ToSql());
        }

        protected void DeleteIndex(IndexSqlHelper indexHelper)
        {
            // When either name exists, both names are dropped with CASCADE.
            if ((long)ExecuteScalar(indexHelper.GetObjectCountSql()) != 0)
            {
                ExecuteNonQuery("DROP INDEX IF EXISTS " + indexHelper.Schema + "." + indexHelper.OldName + " CASCADE");
                ExecuteNonQuery("DROP INDEX IF EXISTS " + indexHelper.Schema + "." + indexHelper.Name + " CASCADE");
            }
        }

        protected void UpdateFunctionsFromEmbeddedResources()
        {
            // Resources are read from the assembly of the derived class, not from the assembly of
            // this base class.
            Assembly thisAssembly = Assembly.GetAssembly(GetType());

            string[] arrResourceNames = thisAssembly.GetManifestResourceNames();

            string schemaPattern = "." + SchemaName + ".";
            // Example: with schema app, a resource whose name contains ".app." and ends in
            // ".function" in any letter case is run. One ending in ".sql", or one under another
            // schema, is skipped.
            List<string> resourceItems = arrResourceNames
                .Where(f => f.Contains(schemaPattern)
                && f.EndsWith(".function", StringComparison.InvariantCultureIgnoreCase))
                .ToList();

            foreach (var itemName in resourceItems)
            {
                string dat = null;

                using (Stream stream = thisAssembly.GetManifestResourceStream(itemName))
                {
                    if (stream != null)
                    {
                        // The text is read as UTF-8 unless the stream starts with a byte-order
                        // mark. A missing stream or a blank resource runs nothing, and each
                        // resource runs as one command.
                        using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, true, 256))
                        {
                            dat = streamReader.ReadToEnd();
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(dat))
                {
                    ExecuteNonQuery(dat);
                }
            }
        }

        protected void DropExistingFunctions()
        {
            // The identity arguments make each overload a separate DROP target, for example
            // app.total(integer) and app.total(text). Functions returning trigger are kept, so
            // triggers that call them stay valid.
            const string iterateFunctions =
            @"SELECT n.nspname || '.' || p.proname || '(' || pg_catalog.pg_get_function_identity_arguments(p.oid) || ')'
FROM   pg_catalog.pg_proc p
LEFT   JOIN pg_catalog.pg_namespace n ON n.oid = p.pronamespace
WHERE  n.nspname in ('{0}') and prorettype != 'trigger'::regtype";
            string objectsFromSchema = string.Format(iterateFunctions, SchemaName);
            List<string> listOfResult = new List<string>();

            // All names are collected, and the reader is disposed, before any drop runs.
            using (NpgsqlDataReader reader = NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, objectsFromSchema))
            {
                while (reader.Read())
                {
                    listOfResult.Add(reader.GetString(0));
                }
            }

            const string dropSql = "DROP FUNCTION {0};";
            foreach (var result in listOfResult)
            {
                ExecuteNonQuery(string.Format(dropSql, result));
            }
        }

        protected void DropExistingViews()
        {
            List<string> listOfResult = new List<string>();

            // The names come back already qualified with the schema, for example
            // app.order_summary.
            string objectCountSql = "SELECT '" + SchemaName + ".' || table_name FROM INFORMATION_SCHEMA.views WHERE table_schema = '" + SchemaName + "'";
            using (NpgsqlDataReader reader = NpgsqlHelper.ExecuteReader(ConnectionString, CommandType.Text, objectCountSql))
            {
                while (reader.Read())
                {
                    listOfResult.Add(reader.GetString(0));
                }
            }

            // CASCADE can remove a view that appears later in the list, and IF EXISTS keeps that
            // later drop from failing.
            const string dropSql = "DROP VIEW IF EXISTS {0} CASCADE;";
            foreach (var result in listOfResult)
            {
                ExecuteNonQuery(string.Format(dropSql, result));
            }
        }

        protected object ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(ConnectionString, sql);
        }

        /// <summary>
        /// Each call opens and disposes its own connection from DbHelper.DefaultHelper, so
        /// statements share no transaction or session state. The result is the boxed count of
        /// affected rows.
        /// </summary>
        private object ExecuteNonQuery(string connectionString, string sql)
        {
            if (DebugMode)
            {
                Notify(sql);
            }

            using (IDbConnection connection = Meltavex.Data.DbHelper.DefaultHelper.CreateConnection(connectionString))
            {
                connection.Open();
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Each statement may run for up to 600 seconds before it times out.
                    command.CommandTimeout = 600;
                    command.CommandType = CommandType.Text;
                    try
                    {
                        int result = command.ExecuteNonQuery();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Adds the failing SQL to the exception's Data, then rethrows with the
                        // original stack trace.
                        ex.Data["command"] = sql;
                        throw;
                    }
                }
            }
        }


        protected object ExecuteScalar(string sql)
        {
            return ExecuteScalar(ConnectionString, sql);
        }

        private object ExecuteScalar(string connectionString, string sql)
        {
            if (DebugMode)
            {
                Notify(sql);
            }
            using (IDbConnection connection = Meltavex.Data.DbHelper.DefaultHelper.CreateConnection(connectionString))
            {
                connection.Open();
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.CommandTimeout = 600;
                    command.CommandType = CommandType.Text;
                    try
                    {
                        // Returns null when the query yields no rows, and DBNull when the first
                        // column holds a SQL NULL.
                        return command.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        ex.Data["command"] = sql;
                        throw;
                    }
                }
            }
        }

        public bool GetInStandBy()
        {
            // pg_is_in_recovery returns true on a standby server.
            return (bool)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "SELECT pg_is_in_recovery()");
        }

        public bool GetIsMigrating()
        {
            // Only checks whether the table exists; its contents are not read.
            NpgsqlTableDefinition migration = new NpgsqlTableDefinition("public", "migration");
            return (long)ExecuteScalar(migration.GetObjectCountSql()) != 0;
        }

        /// <summary>
        /// Queues executeSql in site.post_install_items together with testSql as its condition and
        /// this schema's name. Nothing is added when the same SQL text is already queued.
        /// </summary>
        public void CreatePostInstallTask(string testSql, string executeSql)
        {
            var prms = new List<NpgsqlParameter> { new NpgsqlParameter("prm_execute_sql", executeSql) };

            const string existsSql = @"SELECT Count(*) FROM site.post_install_items WHERE sql_to_execute =:prm_execute_sql";
            if ((long)NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, existsSql, prms.ToArray()) == 0)
            {
                // A parameter belongs to one command only: the insert gets its own.
                prms = new List<NpgsqlParameter> { new NpgsqlParameter("prm_execute_sql", executeSql) };
                prms.Add(new NpgsqlParameter("prm_test_sql", testSql));
                prms.Add(new NpgsqlParameter("prm_schema", SchemaName));
                const string insertSql = @"INSERT INTO site.post_install_items (schema, test_sql_continue_if_true, sql_to_execute) VALUES (:prm_schema, :prm_test_sql, :prm_execute_sql)";
                NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, insertSql, prms.ToArray());
            }
        }

        /// <summary>
        /// Returns an approximation the number of rows in the table.
        /// </summary>
        /// <remarks>
        /// https://wiki.postgresql.org/wiki/Count_estimate
        /// </remarks>
        public long GetEstimatedRowCount(string tableName)
        {
            // reltuples is the planner's row estimate, updated by vacuum and analyze, so it can
            // lag behind the real count. relkind 'r' limits the match to ordinary tables in this
            // schema.
            string estimateCountSql = "SELECT CAST (C.reltuples AS bigint) FROM pg_class C \r\n" +
                                      "LEFT JOIN pg_namespace N ON (N.oid = C.relnamespace)\r\n" +
                                      "WHERE N.nspname = :prm_schema AND relkind='r' AND relname = :prm_table";
            var prms = new[] { new NpgsqlParameter("prm_schema", SchemaName), new NpgsqlParameter("prm_table", tableName) };
            var count = NpgsqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, estimateCountSql, prms);

            // An unknown table returns no row, which gives null, and is treated as empty.
            return count == null ? 0 : (long)count;
        }

        /// <summary>
        /// Decides whether another machine is the active server for this product. A missing shared
        /// schema, table or value, the excluded product name, or an Isolated setting of true all
        /// give false.
        /// </summary>
        private bool IsBackupServer()
        {
            string connectionString = ConnectionString;
            if (!IsMain)
            {
                // For replication, the connection string port will be 1 higher on backup servers than on main.
                NpgsqlConnectionStringBuilder bldr = new NpgsqlConnectionStringBuilder(ConnectionString);
                int port = bldr.Port;
                // Example: a non-main connection on port 5433 checks the shared tables through
                // port 5432.
                bldr.Port = --port;
                connectionString = bldr.ConnectionString;
            }

            if (!DoesSchemaExist(connectionString, "shared"))
            {
                return false;
            }

            NpgsqlTableDefinition sql = new NpgsqlTableDefinition("shared", "products");
            // The result of GetTableExistsSql is read as a count, so zero means the table is
            // absent.
            long sharedProductsTableExists = (long)ExecuteScalar(connectionString, sql.GetTableExistsSql());

            if (sharedProductsTableExists == 0)
            {
                return false;
            }

            sql = new NpgsqlTableDefinition("shared", "settings");
            long sharedProductsSettingsTableExists = (long)ExecuteScalar(connectionString, sql.GetTableExistsSql());

            if (sharedProductsSettingsTableExists == 0)
            {
                return false;
            }

            // This product name never counts as a backup server.
            if (ProductName == "TELBEVEX")
            {
                // Intentionally not using site management, because eventually, 
                // all products will only use site management for database updating, 
                // with the exception of some basic database access for TELBEVEX.
                return false;
            }

            // The active server name is read from shared.products for this product. A missing row
            // or a blank value means there is no backup to wait on.
            string activeServer = ExecuteScalar(connectionString, $"SELECT active_server FROM shared.products WHERE product_name = '{ProductName}';") as string;

            if (string.IsNullOrWhiteSpace(activeServer))
            {
                return false;
            }

            string isIsolated = ExecuteScalar(connectionString, $"SELECT value FROM shared.settings WHERE name = 'Isolated'") as string;

            if (string.IsNullOrWhiteSpace(isIsolated))
            {
                return false;
            }

            // bool.Parse accepts only true or false, in any letter case, and throws on any other
            // text. When not isolated, any active server name that differs from this machine's
            // name, compared without regard to case, marks this machine as a backup.
            if (bool.Parse(isIsolated))
            {
                return false;
            }

            // If replication is running, this will return true if this is not the active server.
            return !Environment.MachineName.Equals(activeServer, StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool DoesSchemaExist(string connectionString, string schemaName)
        {
            // A parameterized lookup that returns the schema name, or null when no such schema
            // exists.
            object schemaExists = NpgsqlHelper.ExecuteScalar(connectionString, CommandType.Text, "SELECT nspname FROM pg_namespace WHERE nspname = :prm_schema", new[] { new NpgsqlParameter("prm_schema", schemaName) });
            return schemaExists != null && schemaExists != DBNull.Value;
        }
    }
}
