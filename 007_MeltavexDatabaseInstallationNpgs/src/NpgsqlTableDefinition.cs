/*
 * Describes a PostgreSQL table for an installer. Callers add columns one at a time and record
 * renames and deletions. The definition then produces SQL text for creating, dropping and probing
 * the table and its primary key, or C# statements that rebuild the same definition. Each column's
 * ordinal position is fixed when it is added, and every generator sorts by that position. Schema
 * and table names go into DDL as written, while the literals in catalog queries pass through
 * EscapeLiteral.
 */
namespace Meltavex.DatabaseInstallation.Npgsql {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;

    public class NpgsqlTableDefinition {
        /// <summary>
        /// Carries one column's settings into AddColumn or AddKeyColumn. Name and types are fixed
        /// at construction; IsKey, AllowNulls and DefaultValue stay settable until MakeReadOnly is
        /// called.
        /// </summary>
        public class ColumnOptions {
            public ColumnOptions(string columnName, string dbType, NpgsqlTypes.NpgsqlDbType npgSqlDbType) {
                ColumnName = columnName;
                DbTypeName = dbType;
                NpgsqlDbType = npgSqlDbType;
            }
            /// <summary>
            /// The provider type is resolved from the type name by
            /// NpgsqlColumnDefinition.GetNpgsqlDbType.
            /// </summary>
            public ColumnOptions(string columnName, string dbType) : this(columnName, dbType, NpgsqlColumnDefinition.GetNpgsqlDbType(dbType)) { }

            public readonly NpgsqlTypes.NpgsqlDbType NpgsqlDbType;
            public readonly string DbTypeName;
            public readonly string ColumnName;

            private bool _isKey;
            private bool _allowNulls;
            private string _defaultValue;


            public bool IsKey
            {
                get => _isKey;
                set
                {
                    ValidateIsEditable();
                    _isKey = value;
                }
            }
            public bool AllowNulls
            {
                get => _allowNulls;
                set
                {
                    ValidateIsEditable();
                    _allowNulls = value;
                }
            }
            public string DefaultValue
            {
                get => _defaultValue;
                set
                {
                    ValidateIsEditable();
                    _defaultValue = value;
                }
            }

            /// <summary>
            /// Starts true and is only ever set to false, so after MakeReadOnly every property
            /// setter throws NotSupportedException.
            /// </summary>
            private bool _editable = true;
            public void ValidateIsEditable()
            {
                if (!_editable)
                {
                    throw new NotSupportedException("The default value is no longer an editable property.");
                }
            }
            internal void MakeReadOnly()
            {
                _editable = false;
            }
        }

        // properties
        public readonly string Schema;
        public readonly string Table;
        /// <summary>
        /// Each read wraps the live list in a new read-only view, so columns added later show up in
        /// a view taken earlier.
        /// </summary>
        public ReadOnlyCollection<NpgsqlColumnDefinition> Columns
        {
            get => new ReadOnlyCollection<NpgsqlColumnDefinition>(_columns);
        }
        private IList<NpgsqlColumnDefinition> _columns = new List<NpgsqlColumnDefinition>();
        /// <summary>
        /// Returns a copy, so edits to the result do not reach the definition; use RenameColumn
        /// instead.
        /// </summary>
        public Dictionary<string, string> ColumnsToRename
        {
            get => new Dictionary<string, string>(_columnsToRename);
        }
        private Dictionary<string, string> _columnsToRename = new Dictionary<string, string>();
        /// <summary>
        /// Also a copy; DeleteColumn is the only way to add an entry.
        /// </summary>
        public List<string> ColumnsToDelete
        {
            get => new List<string>(_columnsToDelete);
        }
        private List<string> _columnsToDelete = new List<string>();

        public NpgsqlTableDefinition(string schema, string table) {
            if (String.IsNullOrWhiteSpace(schema))
            {
                throw new ArgumentNullException("schema");
            }
            if (String.IsNullOrWhiteSpace(table))
            {
                throw new ArgumentNullException("table");
            }
            this.Schema = schema;
            this.Table = table;
        }

        /// <summary>
        /// Null means neither EnableFrequentReIndexing nor DisableFrequentReIndexing has been
        /// called.
        /// </summary>
        public bool? RequiresFrequentReindexing { get; private set; }

        public void EnableFrequentReIndexing()
        {
            this.RequiresFrequentReindexing = true;
        }
        public void DisableFrequentReIndexing()
        {
            this.RequiresFrequentReindexing = false;
        }

        /// <summary>
        /// Dictionary.Add throws if the same old name is renamed twice or if oldName is null.
        /// </summary>
        public void RenameColumn(string oldName, string newName)
        {
            this._columnsToRename.Add(oldName, newName);
        }
        /// <summary>
        /// No duplicate check, so a name deleted twice appears twice.
        /// </summary>
        public void DeleteColumn(string name)
        {
            this._columnsToDelete.Add(name);
        }
        public NpgsqlColumnDefinition AddKeyColumn(string name, string dbType)
        {
            return AddColumn(name, dbType, isKey: true, defaultValue: null, allowNull: false);
        }
        /// <summary>
        /// Sets IsKey on the caller's own options object, so this throws if the options are already
        /// read-only, and the change remains on the object afterwards.
        /// </summary>
        public NpgsqlColumnDefinition AddKeyColumn(ColumnOptions columnOptions)
        {
            columnOptions.IsKey = true;
            return AddColumn(columnOptions);
        }
        /// <summary>
        /// allowNull is always false through this overload.
        /// </summary>
        public NpgsqlColumnDefinition AddColumn(string name, string dbType, bool isKey, string defaultValue = null)
        {
            return AddColumn(name, dbType, isKey: isKey, defaultValue: defaultValue, allowNull: false);
        }
        public NpgsqlColumnDefinition AddColumn(string name, string dbType, bool isKey, string defaultValue, bool allowNull)
        {
            // The position is the count before adding plus one, so the first column gets 1 and the
            // third gets 3. This overload compares no names against existing columns.
            var oc = new NpgsqlColumnDefinition(this.Schema, this.Table, name, this.Columns.Count + 1, isKey, dbType, NpgsqlColumnDefinition.GetNpgsqlDbType(dbType));
            oc.IsNullable = allowNull;
            oc.DefaultValueExpression = defaultValue;
            // Validation runs before the add, so if it throws, the column list is unchanged.
            oc.ValidateDefaultValue();
            _columns.Add(oc);

            return oc;
        }
        public NpgsqlColumnDefinition AddColumn(ColumnOptions columnOptions)
        {
            // The name test uses ordinal, case-sensitive string equality, so "Id" and "id" are
            // both accepted.
            if (this._columns.Where(c => c.Column == columnOptions.ColumnName).Count() > 0)
            {
                throw new NotSupportedException("Multiple columns with the same name are not allowed");
            }

            // The ordinal position is computed from the count here as well, so the numbering stays
            // continuous across both AddColumn overloads.
            var oc = new NpgsqlColumnDefinition(this, columnOptions, ordinalPosition: Columns.Count + 1);
            oc.ValidateDefaultValue();
            this._columns.Add(oc);
            return oc;
        }

        internal static string EscapeLiteral(string value)
        {
            // Lower-cases the name as PostgreSQL folds the unquoted names of the DDL, and doubles
            // single quotes so it can sit inside a quoted SQL string literal: A'b becomes a''b.
            return value?.ToLowerInvariant().Replace("'", "''");
        }

        /// <summary>
        /// Returns a SQL script which counts the tables with this schema and name.  A count of zero means the table does not exist.
        /// </summary>
        /// <returns>A SQL script which results in the number of matching tables.</returns>
        public string GetObjectCountSql()
        {
            return $@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE table_schema = '{EscapeLiteral(this.Schema)}' AND table_name = '{EscapeLiteral(this.Table)}'";
        }

        public string GetColumnCountSQL(string columnName)
        {
            return $@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE table_schema = '{EscapeLiteral(this.Schema)}' AND table_name = '{EscapeLiteral(this.Table)}' AND column_name = '{EscapeLiteral(columnName)}'";
        }
        /// <summary>
        /// Built from the raw names: schema app and table users give pk_app_users. The create, drop
        /// and add constraint SQL all use this name.
        /// </summary>
        private string PkConstraintName()
        {
            return $"pk_{this.Schema}_{this.Table}";
        }
        public string GetCreateTableSql()
        {
            var sb = new StringBuilder();

            sb.AppendLine($@"CREATE TABLE {this.Schema}.{this.Table} ");
            sb.AppendLine($@"(");
            // Each fragment is appended as its own line. If there is no key, the trailing comma is
            // stripped after the loop.
            foreach (var column in Columns.OrderBy(c => c.OrdinalPosition))
            {
                sb.AppendLine(column.GetCreateTableSql());
            }

            var keyColumns = this.Columns.Where(c => c.IsKey).OrderBy(c => c.OrdinalPosition).Select(c => c);
            var keyColumnNames = new List<string>();
            foreach (var column in keyColumns)
            {
                keyColumnNames.Add(column.Column);
            }
            // With key columns, the constraint follows the column lines. Without any, the text is
            // trimmed, and a final comma is cut off so the list stays valid: "  id int," becomes "
            // id int".
            if (keyColumnNames.Count > 0)
            {
                // No line break is appended here, so the closing parenthesis lands on the same
                // line, as in PRIMARY KEY (id)).
                sb.AppendFormat("  CONSTRAINT {0} PRIMARY KEY ({1})", PkConstraintName(), String.Join(", ", keyColumnNames));
            }
            else
            {
                var text = sb.ToString().TrimEnd();
                if (text.EndsWith(","))
                {
                    // Clear empties the builder, and the trimmed text is written back with a fresh
                    // line break before ")".
                    sb.Clear().AppendLine(text.Substring(0, text.Length - 1));
                }
            }

            sb.AppendLine(")");

            return sb.ToString();
        }

        public string GetDropTableSql(bool useCascade)
        {
            // IF EXISTS makes a missing table a no-op. CASCADE also drops objects that depend on
            // the table.
            if (useCascade)
            {
                return $@"DROP TABLE IF EXISTS {Schema}.{Table} CASCADE";
            }
            else
            {
                return $@"DROP TABLE IF EXISTS {Schema}.{Table} ";
            }
        }
        public string GetDropTableSql()
        {
            return GetDropTableSql(false);
        }
        /// <summary>
        /// Counts the table's rows in information_schema.columns, so the result is the number of
        /// columns rather than 1; any nonzero value means the table exists.
        /// </summary>
        public string GetTableExistsSql()
        {
            return $"SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = '{EscapeLiteral(Schema)}' AND table_name = '{EscapeLiteral(Table)}'";
        }
        public string GetColumnExistsSql(string columnName)
        {
            return $"SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = '{EscapeLiteral(Schema)}' AND table_name = '{EscapeLiteral(Table)}' AND column_name = '{EscapeLiteral(columnName)}'";
        }
        /// <summary>
        /// constraint_column_usage lists every constraint that touches the column, so any kind of
        /// constraint, not only the primary key, makes the count nonzero.
        /// </summary>
        public string GetConstraintExistsForColumnSql(string columnName)
        {
            return $"SELECT COUNT(*) FROM information_schema.constraint_column_usage WHERE table_schema = '{EscapeLiteral(Schema)}' AND table_name = '{EscapeLiteral(Table)}' AND column_name = '{EscapeLiteral(columnName)}'";
        }
        public string GetDropConstraintSql()
        {
            return $"ALTER TABLE IF EXISTS {Schema}.{Table} DROP CONSTRAINT {PkConstraintName()}";
        }
        /// <summary>
        /// columnName is inserted unescaped into the key list, so several columns can be passed as
        /// a comma-separated text.
        /// </summary>
        public string GetAddConstraintSql(string columnName)
        {
            return $"ALTER TABLE IF EXISTS {Schema}.{Table} ADD CONSTRAINT {PkConstraintName()} PRIMARY KEY ({columnName})";
        }

        /// <summary>
        /// Emits statements that rebuild this definition through the five-argument AddColumn. The
        /// generated code expects the variables table and SchemaName to be in scope. For example, a
        /// key column id of type int yields table.AddColumn("id", "int", true, null, false);
        /// </summary>
        public string GetCSharpCode()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"table = new NpgsqlTableDefinition(SchemaName, \"{Table}\");");
            foreach (var column in Columns.OrderBy(c => c.OrdinalPosition))
            {
                string defaultValue = "null";
                // An empty or whitespace default becomes the literal null rather than a quoted
                // string.
                if(!string.IsNullOrWhiteSpace(column.DefaultValueExpression))
                {
                    defaultValue = $"\"{column.DefaultValueExpression}\"";
                }

                // Booleans are lower-cased so that True and False become the C# keywords true and
                // false.
                sb.AppendLine($"table.AddColumn(\"{column.Column}\", \"{column.DbTypeName}\", {column.IsKey.ToString().ToLowerInvariant()}, {defaultValue}, {column.IsNullable.ToString().ToLowerInvariant()});");
            }

            return sb.ToString();
        }
    }
}
