using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Meltavex.DatabaseInstallation.Npgsql
{
	/// <summary>
	/// Represents a database column in PostgreSQL.
	/// </summary>
	public class NpgsqlColumnDefinition
	{
		private static Dictionary<NpgsqlDbType, List<String>> _PgSqlToTypeNameMap = new Dictionary<NpgsqlTypes.NpgsqlDbType, List<String>>();
		private static Dictionary<String, NpgsqlTypes.NpgsqlDbType> _TypeNameToPgSqlTypeMap = new Dictionary<String, NpgsqlDbType>();
		/// <summary>
		/// Boolean defaults must match one of these exactly and case-sensitively. The quoted forms
		/// need their single quotes, so 'y' is accepted but y is not.
		/// </summary>
		private static readonly String[] _ValidValuesForBooleans = new string[] { "'t'", "'f'", "true", "false", "'y'", "'n'" };
		private static readonly String _NotSupportedDefaultValueExpressionMessage = "{0} is not a supported default value for a {1}.";

		/// <summary>
		/// Gets the schema.
		/// </summary>
		/// <value>The schema.</value>
		public readonly String Schema;

		/// <summary>
		/// Gets the table.
		/// </summary>
		/// <value>The table.</value>
		public readonly String Table;

		/// <summary>
		/// Gets the column.
		/// </summary>
		/// <value>The column.</value>
		public readonly String Column;

		/// <summary>
		/// Gets a value indicating whether this instance is key.
		/// </summary>
		/// <value><c>true</c> if this instance is key; otherwise, <c>false</c>.</value>
		public readonly Boolean IsKey;

		/// <summary>
		/// Gets the ordinal position.
		/// </summary>
		/// <value>The ordinal position.</value>
		public readonly Int32 OrdinalPosition;

		/// <summary>
		/// Gets the type of the Npgsql db.
		/// </summary>
		/// <value>The type of the Npgsql db.</value>
		public readonly NpgsqlDbType NpgsqlDbType;

		private String _dbTypeName;

		/// <summary>
		/// A value indicating whether this <see cref="NpgsqlColumnDefinition" /> is nullable.
		/// </summary>
		public Boolean IsNullable;

		/// <summary>
		/// The default value expression.
		/// </summary>
		public String DefaultValueExpression;

		/// <summary>
		/// Each type name may appear under only one NpgsqlDbType. The reverse map below is filled
		/// with Add, which throws on a duplicate name and would fail type initialization.
		/// </summary>
		static NpgsqlColumnDefinition()
		{
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Bigint, new List<String>() { "bigint", "int8", "bigserial", "serial8" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Bit, new List<String>() { "bit" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Boolean, new List<String>() { "bool", "boolean" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Bytea, new List<String>() { "bytea" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Char, new List<String>() { "char", "character" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Date, new List<String>() { "date" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Double, new List<String>() { "double precision", "float8" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Integer, new List<String>() { "integer", "int", "int4", "serial" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Interval, new List<String>() { "interval" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Json, new List<String>() { "json" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Jsonb, new List<String>() { "jsonb" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Money, new List<String>() { "money" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Numeric, new List<string>() { "numeric", "decimal" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Real, new List<String>() { "real", "float4" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Smallint, new List<String>() { "smallint", "int2", "smallserial", "serial2" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Text, new List<String>() { "text" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Time, new List<String>() { "time without time zone", "time" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Timestamp, new List<String>() { "timestamp without time zone", "timestamp" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.TimestampTZ, new List<String>() { "timestamp with time zone", "timestamptz" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.TimeTZ, new List<String>() { "time with time zone", "timetz" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Uuid, new List<String>() { "uuid" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Varbit, new List<String>() { "bit varying", "varbit" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Varchar, new List<String>() { "character varying", "varchar" });
			_PgSqlToTypeNameMap.Add(NpgsqlDbType.Citext, new List<String>() { "citext" });

			// The reverse map uses the default case-sensitive comparer, so "int4" resolves but
			// "INT4" does not.
			foreach (NpgsqlDbType key in _PgSqlToTypeNameMap.Keys)
			{
				foreach (String value in _PgSqlToTypeNameMap[key])
				{
					_TypeNameToPgSqlTypeMap.Add(value, key);
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NpgsqlColumnDefinition" /> class.
		/// </summary>
		/// <param name="schema">The schema.</param>
		/// <param name="table">The table.</param>
		/// <param name="column">The column.</param>
		/// <param name="ordinalPosition">The ordinal position.</param>
		/// <param name="isKey">if set to <c>true</c> [is key].</param>
		/// <param name="typeName">Name of the type.</param>
		/// <param name="npgsqlDbType">Type of the Npgsql db.</param>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		public NpgsqlColumnDefinition(String schema, String table, String column, Int32 ordinalPosition, Boolean isKey, String typeName, NpgsqlDbType npgsqlDbType)
			: base()
		{
			// Whitespace-only names count as missing, the same as null or empty.
			if (String.IsNullOrWhiteSpace(schema))
			{
				throw new ArgumentNullException("schema");
			}

			if (String.IsNullOrWhiteSpace(table))
			{
				throw new ArgumentNullException("table");
			}

			if (String.IsNullOrWhiteSpace(column))
			{
				throw new ArgumentNullException("column");
			}

			if (String.IsNullOrWhiteSpace(typeName))
			{
				throw new ArgumentNullException("typeName");
			}

			// Positions are 1-based; zero and negative values are rejected.
			if (ordinalPosition <= 0)
			{
				throw new ArgumentOutOfRangeException("ordinalPosition");
			}

			this.Schema = schema;
			this.Table = table;
			this.Column = column;
			this.OrdinalPosition = ordinalPosition;
			this.IsKey = isKey;
			// The type name and npgsqlDbType are stored independently and never checked against
			// each other. The name is emitted verbatim in SQL, while the enum drives default
			// validation.
			this.DbTypeName = typeName;
			this.NpgsqlDbType = npgsqlDbType;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NpgsqlColumnDefinition" /> class.
		/// </summary>
		/// <param name="table">The table.</param>
		/// <param name="options">The options.</param>
		/// <param name="ordinalPosition">The ordinal position.</param>
		/// <exception cref="ArgumentNullException">
		/// table
		/// or
		/// options
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">ordinalPosition</exception>
		public NpgsqlColumnDefinition(NpgsqlTableDefinition table, NpgsqlTableDefinition.ColumnOptions options, int ordinalPosition)
			: this(table.Schema, table.Table, options.ColumnName, ordinalPosition, options.IsKey, options.DbTypeName, options.NpgsqlDbType)
		{
			this.IsNullable = options.AllowNulls;
			this.DefaultValueExpression = options.DefaultValue;
			options.MakeReadOnly();
		}

		/// <summary>
		/// Gets the cleaned name of the type.
		/// </summary>
		/// <param name="dbTypeName">Name of the database type.</param>
		/// <returns>System.String.</returns>
		private static String GetCleanedTypeName(String dbTypeName)
		{
			String typeName = dbTypeName;
			// Every parenthesised part is removed, so "varchar(50)" becomes "varchar" and
			// "timestamp(3) with time zone" becomes "timestamp with time zone".
			while (typeName.Contains('('))
			{
				int begin = typeName.IndexOf('(');
				int end = typeName.IndexOf(')');
				typeName = typeName.Substring(0, begin) + typeName.Substring(end + 1);
			}

			return typeName.Trim();
		}

		/// <summary>
		/// Gets the NpgsqlDbType based on the provided type name.
		/// </summary>
		/// <param name="dbTypeName">The database type name.</param>
		/// <returns>The equivalent database type for Npgsql</returns>
		/// <exception cref="System.NotSupportedException">The type specified could not be mapped to a PgSqlType enumeration.</exception>
		public static NpgsqlDbType GetNpgsqlDbType(string dbTypeName)
		{
			// Lookup happens after modifiers are removed, so "numeric(10,2)" maps to Numeric.
			dbTypeName = NpgsqlColumnDefinition.GetCleanedTypeName(dbTypeName);

			if (_TypeNameToPgSqlTypeMap.ContainsKey(dbTypeName))
			{
				return _TypeNameToPgSqlTypeMap[dbTypeName];
			}

			NotSupportedException exception = new NotSupportedException("The type specified could not be mapped to a PgSqlType enumeration.");
			exception.Data["PostgreSQL Type"] = dbTypeName;
			throw exception;
		}

		/// <summary>
		/// Gets or sets the name of the database type.
		/// </summary>
		/// <value>The name of the database type.</value>
		public String DbTypeName
		{
			get { return _dbTypeName; }
			set { _dbTypeName = value; }
		}

		/// <summary>
		/// Creates the Sql used to count the columns matching this column definition.
		/// </summary>
		/// <returns>Sql to find the database object.</returns>
		public String GetObjectCountSql()
		{
			// Each name is lower-cased and quoted as the table definition's catalog queries do. A count
			// of zero means the column is not present.
			return String.Format(@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE table_schema = '{0}' AND table_name = '{1}' AND column_name = '{2}'", NpgsqlTableDefinition.EscapeLiteral(this.Schema), NpgsqlTableDefinition.EscapeLiteral(this.Table), NpgsqlTableDefinition.EscapeLiteral(this.Column));
		}

		/// <summary>
		/// Creates the Sql for altering a database table to contain this column.
		/// </summary>
		/// <returns></returns>
		public String GetAlterTableSql()
		{
			// A null or whitespace clause gets no leading space, so nothing follows NULL. The
			// result looks like "ALTER TABLE s.t ADD COLUMN c int4 NOT NULL DEFAULT 0;".
			String defaultClause = GetDefaultClause();
			if (!String.IsNullOrWhiteSpace(defaultClause))
			{
				defaultClause = " " + defaultClause;
			}
			return String.Format("ALTER TABLE {0}.{1} ADD COLUMN {2} {3} {4}NULL{5};", this.Schema, this.Table, this.Column, this.DbTypeName, this.IsNullable ? String.Empty : "NOT ", defaultClause);
		}

		internal string GetCreateTableSql()
		{
			String defaultClause = GetDefaultClause();
			if (!String.IsNullOrWhiteSpace(defaultClause))
			{
				defaultClause = " " + defaultClause;
			}
			// The line is indented and ends with a comma, so it serves as one entry in a CREATE
			// TABLE column list.
			return String.Format("  {0} {1} {2}NULL{3},", this.Column, this.DbTypeName, this.IsNullable ? String.Empty : "NOT ", defaultClause);
		}

		/// <summary>
		/// Evaluates the Default Clause to ensure that its equivalent can used in PostgreSQL.
		/// </summary>
		/// <exception cref="NotSupportedException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		public void ValidateDefaultValue()
		{
			// This runs the same checks as SQL generation and discards the clause. Bad numbers
			// surface as the Parse exceptions, and rejected values as NotSupportedException.
			GetDefaultClause();
		}

		/// <summary>
		/// Gets the default clause.
		/// </summary>
		/// <returns>System.String.</returns>
		/// <exception cref="NotSupportedException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		private String GetDefaultClause()
		{
			// With no default, the original null or whitespace is returned rather than "DEFAULT".
			if (String.IsNullOrWhiteSpace(this.DefaultValueExpression))
			{
				return this.DefaultValueExpression;
			}

			String parsedValue = null;
			Boolean isParsed = false;
			Int32 tempInt;

			switch (this.NpgsqlDbType)
			{
				case NpgsqlDbType.Bigint:
					// Expressions starting with nextval are passed through unchecked so that
					// sequence-backed columns keep their default.
					if (this.DefaultValueExpression.StartsWith("nextval", StringComparison.InvariantCultureIgnoreCase))
					{
						parsedValue = this.DefaultValueExpression;
						isParsed = true;
					}
					else
					{
						// The parse only checks that the value is in the Int64 range under the
						// current culture. The text itself is kept as written.
						Int64.Parse(this.DefaultValueExpression);
						isParsed = true;
						parsedValue = this.DefaultValueExpression;
					}
					break;
				case NpgsqlDbType.Bit:
					// Only 0 and 1 are accepted. Other integers fall through to
					// NotSupportedException, and non-numeric text throws from Parse.
					tempInt = Int32.Parse(this.DefaultValueExpression);
					if (tempInt == 0 || tempInt == 1)
					{
						isParsed = true;
						parsedValue = this.DefaultValueExpression;
					}
					break;
				case NpgsqlDbType.Boolean:
					if (_ValidValuesForBooleans.Contains(this.DefaultValueExpression))
					{
						parsedValue = this.DefaultValueExpression;
						isParsed = true;
					}
					break;
				case NpgsqlDbType.Double:
				case NpgsqlDbType.Money:
				case NpgsqlDbType.Numeric:
					// All three types are checked against the Double range, and the original text
					// is emitted unchanged.
					Double.Parse(this.DefaultValueExpression);
					isParsed = true;
					parsedValue = this.DefaultValueExpression;
					break;
				case NpgsqlDbType.Integer:
					if (this.DefaultValueExpression.StartsWith("nextval", StringComparison.InvariantCultureIgnoreCase))
					{
						parsedValue = this.DefaultValueExpression;
						isParsed = true;
					}
					else
					{
						tempInt = Int32.Parse(this.DefaultValueExpression);
						isParsed = true;
						parsedValue = this.DefaultValueExpression;
					}
					break;
				case NpgsqlDbType.Real:
					Single.Parse(this.DefaultValueExpression);
					isParsed = true;
					parsedValue = this.DefaultValueExpression;
					break;
				case NpgsqlDbType.Smallint:
					String str = this.DefaultValueExpression;
					NumberStyles numberStyle = NumberStyles.Integer;
					// The "0x" prefix is case-sensitive. A hex value is re-emitted in decimal, so
					// "0x1F" becomes "31".
					if (this.DefaultValueExpression.StartsWith("0x"))
					{
						numberStyle = NumberStyles.HexNumber;
						str = this.DefaultValueExpression.Substring(2);
					}
					// Values outside -32768..32767 throw from Parse.
					Int16 shortValue = Int16.Parse(str, numberStyle);
					isParsed = true;
					parsedValue = shortValue.ToString();
					break;
				case NpgsqlDbType.Timestamp:
				case NpgsqlDbType.TimestampTZ:
				case NpgsqlDbType.Time:
				case NpgsqlDbType.TimeTZ:
					// "now" and "now()" in any case both become now(), and "utcnow" becomes the
					// timezone() call below.
					if (this.DefaultValueExpression.Equals("now", StringComparison.InvariantCultureIgnoreCase) ||
						this.DefaultValueExpression.Equals("now()", StringComparison.InvariantCultureIgnoreCase))
					{
						parsedValue = "now()";
						isParsed = true;
					}
					else if (this.DefaultValueExpression.Equals("utcnow", StringComparison.InvariantCultureIgnoreCase))
					{
						isParsed = true;
						parsedValue = "timezone('UTC'::text, now())";
					}
					else if (this.DefaultValueExpression.StartsWith("timezone"))
					{
						isParsed = true;
						parsedValue = this.DefaultValueExpression;
					}
					else
					{
						// A literal must be quoted. Its first and last characters are removed
						// before parsing, so an expression shorter than two characters throws.
						DateTime dateTimeValue = DateTime.Parse(this.DefaultValueExpression.Substring(1, this.DefaultValueExpression.Length - 2));
						isParsed = true;
						parsedValue = this.DefaultValueExpression;
					}
					break;
				case NpgsqlDbType.Uuid:
					if (this.DefaultValueExpression.Equals("newid()", StringComparison.InvariantCultureIgnoreCase))
					{
						// This rewrites the field itself, so later calls and callers see
						// uuid_generate_v4() instead of newid().
						this.DefaultValueExpression = "uuid_generate_v4()";
					}
					if (this.DefaultValueExpression.StartsWith("uuid_generate_v"))
					{
						isParsed = true;
						parsedValue = this.DefaultValueExpression;
					}
					else
					{
						// Like date literals, a GUID must be wrapped in one character on each
						// side. Those characters are removed only for the check.
						Guid value = Guid.Parse(this.DefaultValueExpression.Substring(1, this.DefaultValueExpression.Length - 2));
						isParsed = true;
						parsedValue = this.DefaultValueExpression;
					}
					break;
				case NpgsqlDbType.Char:
				case NpgsqlDbType.Text:
				case NpgsqlDbType.Varchar:
				case NpgsqlDbType.Citext:
					// Unquoted text is wrapped, so abc becomes 'abc'. Text that already starts and
					// ends with a quote is left as is.
					if (this.DefaultValueExpression.StartsWith("'") && this.DefaultValueExpression.EndsWith("'"))
					{
						parsedValue = this.DefaultValueExpression;
					}
					else
					{
						parsedValue = "'" + this.DefaultValueExpression.Replace("'", "''") + "'";
					}
					isParsed = true;
					break;
				default:
					// Types without a case, such as Date, Bytea or Json, are passed through
					// without any check.
					parsedValue = this.DefaultValueExpression;
					isParsed = true;
					break;
			}

			// Only the Bit and Boolean cases can reach here unparsed, through a value they did not
			// accept.
			if (!isParsed)
			{
				throw new NotSupportedException(String.Format(_NotSupportedDefaultValueExpressionMessage, this.DefaultValueExpression, this.NpgsqlDbType.ToString()));
			}

			return "DEFAULT " + parsedValue;
		}
	}
}
