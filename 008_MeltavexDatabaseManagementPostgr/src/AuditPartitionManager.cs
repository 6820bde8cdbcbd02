using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Meltavex.Data.Npgsql;
using Npgsql;

namespace Meltavex.Database.Management.PostgreSql
{
    /// <summary>
    /// Audits are kept in one parent table with a child table per calendar year that inherits from
    /// it (shared.audits_2025). The parent's on_insert trigger sends each new row to the child of
    /// its year; a row of a year without a child stays in the parent.
    /// </summary>
    public class AuditPartitionManager
    {
        private const string Schema = "shared";
        private const string ParentTable = "audits";
        private const string TriggerName = "audits_on_insert";

        private readonly string _connectionString;

        public AuditPartitionManager(string connectionString)
        {
            _connectionString = connectionString;
        }

        private static string GetChildTableName(int year)
        {
            return $"{ParentTable}_{year:0000}";
        }

        /// <summary>
        /// Creates the child table of the year unless it exists. With createParentTable the schema
        /// and parent table are created first when missing.
        /// </summary>
        public void CreateChildTable(int year, bool createParentTable)
        {
            if (createParentTable)
            {
                NpgsqlHelper.ExecuteNonQuery(_connectionString, CommandType.Text,
                    $"CREATE SCHEMA IF NOT EXISTS {Schema}; " +
                    $"CREATE TABLE IF NOT EXISTS {Schema}.{ParentTable} (" +
                    "audit_id bigserial PRIMARY KEY, operation text NOT NULL, details text, user_name text, machine_name text, machine_id text, " +
                    "product text, application text, context text, time_stamp timestamp without time zone NOT NULL, reference_id bigint, reference_type smallint)");
            }

            var childTable = GetChildTableName(year);
            NpgsqlHelper.ExecuteNonQuery(_connectionString, CommandType.Text,
                $"CREATE TABLE IF NOT EXISTS {Schema}.{childTable} (CHECK (time_stamp >= '{year:0000}-01-01' AND time_stamp < '{year + 1:0000}-01-01')) INHERITS ({Schema}.{ParentTable})");
        }

        /// <summary>
        /// Rewrites the on_insert function for the child tables that exist now and (re)creates the
        /// trigger on the parent table.
        /// </summary>
        public void UpdateOnInsertTrigger()
        {
            var years = new List<int>();
            const string childrenQuery = "SELECT c.relname FROM pg_inherits i JOIN pg_class c ON c.oid = i.inhrelid JOIN pg_class p ON p.oid = i.inhparent " +
                "JOIN pg_namespace n ON n.oid = p.relnamespace WHERE n.nspname = :prm_schema AND p.relname = :prm_table";
            using (var reader = NpgsqlHelper.ExecuteReader(_connectionString, CommandType.Text, childrenQuery,
                new NpgsqlParameter("prm_schema", Schema), new NpgsqlParameter("prm_table", ParentTable)))
            {
                while (reader.Read())
                {
                    var name = reader.GetString(0);
                    if (name.StartsWith(ParentTable + "_") && int.TryParse(name.Substring(ParentTable.Length + 1), out var year))
                    {
                        years.Add(year);
                    }
                }
            }

            var body = new StringBuilder();
            foreach (var year in years.OrderByDescending(y => y))
            {
                body.Append(body.Length == 0 ? "IF" : "ELSIF");
                body.AppendLine($" NEW.time_stamp >= '{year:0000}-01-01' AND NEW.time_stamp < '{year + 1:0000}-01-01' THEN");
                body.AppendLine($"INSERT INTO {Schema}.{GetChildTableName(year)} VALUES (NEW.*);");
            }
            if (years.Count > 0)
            {
                body.AppendLine("ELSE RETURN NEW;");
                body.AppendLine("END IF;");
                body.AppendLine("RETURN NULL;");
            }
            else
            {
                body.AppendLine("RETURN NEW;");
            }

            NpgsqlHelper.ExecuteNonQuery(_connectionString, CommandType.Text,
                $"CREATE OR REPLACE FUNCTION {Schema}.{TriggerName}() RETURNS trigger LANGUAGE plpgsql AS $$\nBEGIN\n{body}END;\n$$; " +
                $"DROP TRIGGER IF EXISTS {TriggerName} ON {Schema}.{ParentTable}; " +
                $"CREATE TRIGGER {TriggerName} BEFORE INSERT ON {Schema}.{ParentTable} FOR EACH ROW EXECUTE PROCEDURE {Schema}.{TriggerName}()");
        }
    }
}
