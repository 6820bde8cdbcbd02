/*
 * Reads, creates and timestamps backup records kept in site.backups, joined to their maintenance
 * operation in site.maintenance_operations. GetBackups turns a BackupFilter into a parameterised
 * query and builds a Backup for each row, with every timestamp carrying a Utc Kind, which the
 * constructor insists on. Each instance keeps the connection string it was loaded with.
 * InsertNewBackupRecord and the archive-date setters use that string to write back. Static helpers
 * build and parse file names of the form description~timestamp.extension, which is how backup
 * files are recognised on disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Meltavex.Data.Npgsql;
using Npgsql;

#nullable enable

namespace Meltavex.Database.Management.PostgreSql
{
    public class Backup
    {
        /// <summary>
        /// Plain-text and compressed dump extensions; IsBackupFile accepts either one, and
        /// CreateBackupFileName picks between them by its sqlFormat flag.
        /// </summary>
        private const string _BackupExtPgText = ".sql";
        private const string _BackupExtPgCompressed = ".pgr";

        /// <summary>
        /// Name prefix that marks a globals backup; IsGlobalBackupFile tests file names against it.
        /// </summary>
        private const string _BackupGlobalFileDescription = "Global";

        /// <summary>
        /// Each filter member that is set adds one condition, and all conditions are ANDed. A
        /// BackupID or OperationID of zero or less counts as unset, so no backup can be looked up
        /// by a non-positive ID.
        /// </summary>
        public static Backup[] GetBackups(BackupFilter filter, string connectionString)
            {
            const string _QueryUnrestricted = "SELECT b.backup_id, b.operation_id, " +
            "b.archive_start_utc, " +
            "b.archive_end_utc, " +
            "o.start_utc, " +
            "o.end_utc, " +
            "b.global_file, " +
            "b.data_file " +
            "FROM site.backups AS b JOIN site.maintenance_operations AS o ON b.operation_id = o.operation_id";

            // These two lists grow together: each restriction text names the parameter added
            // beside it, except the ExcludeFailures condition, which needs no parameter.
            var restrictions = new List<string>();
            var @params = new List<NpgsqlParameter>();

            if (filter.BackupID.HasValue && filter.BackupID > 0)
                {
                restrictions.Add("b.backup_id = :prm_backup_id");
                @params.Add(new NpgsqlParameter("prm_backup_id", filter.BackupID));
                }
            if (filter.OperationID.HasValue && filter.OperationID > 0)
                {
                restrictions.Add("b.operation_id = :prm_operation_id");
                @params.Add(new NpgsqlParameter("prm_operation_id", filter.OperationID));
                }

            if (filter.ArchiveStartMinUTC.HasValue)
                {
                restrictions.Add("b.archive_start_utc >= :prm_archive_start_min");
                @params.Add(new NpgsqlParameter("prm_archive_start_min", filter.ArchiveStartMinUTC.Value));
                }

            if (filter.ArchiveStartMaxUTC.HasValue)
                {
                restrictions.Add("b.archive_start_utc <= :prm_archive_start_max");
                @params.Add(new NpgsqlParameter("prm_archive_start_max", filter.ArchiveStartMaxUTC.Value));
                }

            if (filter.ArchiveEndMinUTC.HasValue)
                {
                restrictions.Add("b.archive_end_utc >= :prm_archive_end_min");
                @params.Add(new NpgsqlParameter("prm_archive_end_min", filter.ArchiveEndMinUTC.Value));
                }

            if (filter.ArchiveEndMaxUTC.HasValue)
                {
                restrictions.Add("b.archive_end_utc <= :prm_archive_end_max");
                @params.Add(new NpgsqlParameter("prm_archive_end_max", filter.ArchiveEndMaxUTC.Value));
                }

            if (filter.BackupStartMinUTC.HasValue)
                {
                restrictions.Add("o.start_utc >= :prm_backup_start_min");
                @params.Add(new NpgsqlParameter("prm_backup_start_min", filter.BackupStartMinUTC.Value));
                }

            if (filter.BackupStartMaxUTC.HasValue)
                {
                restrictions.Add("o.start_utc <= :prm_backup_start_max");
                @params.Add(new NpgsqlParameter("prm_backup_start_max", filter.BackupStartMaxUTC.Value));
                }

            if (filter.BackupEndMinUTC.HasValue)
                {
                restrictions.Add("o.end_utc >= :prm_backup_end_min");
                @params.Add(new NpgsqlParameter("prm_backup_end_min", filter.BackupEndMinUTC.Value));
                }

            if (filter.BackupEndMaxUTC.HasValue)
                {
                restrictions.Add("o.end_utc <= :prm_backup_end_max");
                @params.Add(new NpgsqlParameter("prm_backup_end_max", filter.BackupEndMaxUTC.Value));
                }

            if (!string.IsNullOrWhiteSpace(filter.BackupFileGlobal))
                {
                restrictions.Add("b.global_file LIKE :prm_file_global");
                // Only a leading % is added, so the stored name must end with the filter text; for
                // example, "~x.pgr" matches any global file name ending that way.
                @params.Add(new NpgsqlParameter("prm_file_global", $"%{filter.BackupFileGlobal}"));
                }

            if (!string.IsNullOrWhiteSpace(filter.BackupFileData))
                {
                restrictions.Add("b.data_file LIKE :prm_file_data");
                @params.Add(new NpgsqlParameter("prm_file_data", $"%{filter.BackupFileData}"));
                }

            if (filter.ExcludeFailures)
                {
                restrictions.Add("o.success = true");
                }

            // Stays null when no filter is set; string.Join then writes the null as an empty
            // string, so the query runs with no WHERE clause.
            string? whereClause = null;
            if (restrictions.Count > 0)
                {
                whereClause = $"WHERE {string.Join(" AND ", restrictions)}";
                }

            string orderBy;
            // True lists the newest operation start first; otherwise rows come oldest first.
            if (filter.OrderByMyRecentStartDate)
                {
                orderBy = "ORDER BY o.start_utc DESC";
                }
            else
                {
                orderBy = "ORDER BY o.start_utc";
                }

            var commandTextArray = new[] { _QueryUnrestricted, whereClause, orderBy };
            var commandText = string.Join(" ", commandTextArray);

            var outputRows = new List<Backup>();
            using (var dataReader = NpgsqlHelper.ExecuteReader(connectionString, CommandType.Text, commandText, @params.ToArray()))
                {
                while (dataReader.Read())
                    {
                    DateTime dateInLocal;
                    DateTime? archiveStartUtc;
                    // The stored value is treated as UTC wall-clock time. ToLocalTime reads an
                    // Unspecified or Utc value as UTC, and ToUniversalTime then returns it with
                    // Kind Utc, which the constructor requires. For example, 12:00 Unspecified in
                    // a UTC+2 zone becomes 14:00 Local, then 12:00 Utc.
                    if (!dataReader.IsDBNull(2))
                        {
                        dateInLocal = dataReader.GetDateTime(2);
                        dateInLocal = dateInLocal.ToLocalTime();
                        archiveStartUtc = dateInLocal.ToUniversalTime();
                        }
                    else
                        {
                        archiveStartUtc = null;
                        }

                    DateTime? archiveEndUtc;
                    if (!dataReader.IsDBNull(3))
                        {
                        dateInLocal = dataReader.GetDateTime(3);
                        dateInLocal = dateInLocal.ToLocalTime();
                        archiveEndUtc = dateInLocal.ToUniversalTime();
                        }
                    else
                        {
                        archiveEndUtc = null;
                        }

                    DateTime? backupSopUtc;
                    if (!dataReader.IsDBNull(4))
                        {
                        dateInLocal = dataReader.GetDateTime(4);
                        dateInLocal = dateInLocal.ToLocalTime();
                        backupSopUtc = dateInLocal.ToUniversalTime();
                        }
                    else
                        {
                        backupSopUtc = null;
                        }

                    DateTime? backupEopUtc;
                    if (!dataReader.IsDBNull(5))
                        {
                        dateInLocal = dataReader.GetDateTime(5);
                        dateInLocal = dateInLocal.ToLocalTime();
                        backupEopUtc = dateInLocal.ToUniversalTime();
                        }
                    else
                        {
                        backupEopUtc = null;
                        }

                    // Ordinals 0 to 7 follow the SELECT column order, so a change to the query's
                    // column list must be matched here.
                    outputRows.Add(new Backup(
                        dataReader.GetInt32(0),
                        dataReader.GetInt32(1),
                        archiveStartUtc,
                        archiveEndUtc,
                        backupSopUtc,
                        backupEopUtc,
                        dataReader.IsDBNull(6) ? null : dataReader.GetString(6),
                        dataReader.IsDBNull(7) ? null : dataReader.GetString(7),
                        connectionString
                        ));
                    }
                }

            return outputRows.ToArray();
            }

        public static string BackupGlobalDescription
            {
            get { return _BackupGlobalFileDescription; }
            }
        public static bool IsBackupFile(string backupFile)
            {
            var file = new FileInfo(backupFile);
            return IsBackupFile(file);
            }
        /// <summary>
        /// FileInfo.Extension includes the dot and Equals compares ordinally, so ".SQL" or
        /// ".sql.bak" is rejected. The '~' may appear anywhere in the name.
        /// </summary>
        public static bool IsBackupFile(FileInfo backupFile)
            {
            // This works for both SQL and Compressed files:
            return backupFile.Name.Contains("~") && (
                backupFile.Extension.Equals(_BackupExtPgCompressed) ||
                backupFile.Extension.Equals(_BackupExtPgText));
            }

        public static bool IsGlobalBackupFile(string backupFile)
            {
            var file = new FileInfo(backupFile);
            return IsGlobalBackupFile(file);
            }
        public static bool IsGlobalBackupFile(FileInfo backupFile)
            {
            return IsBackupFile(backupFile) && backupFile.Name.StartsWith(_BackupGlobalFileDescription);
            }

        public static string CreateBackupFileName(string description, bool sqlFormat, DateTime backupDate)
            {
            // The "s" format gives yyyy-MM-ddTHH:mm:ss, and colons become underscores, so "Main"
            // with sqlFormat true yields "Main~yyyy-MM-ddTHH_mm_ss.sql" filled with the date's
            // fields. The date's Kind is not recorded in the name.
            return $"{description}~{backupDate.ToString("s").Replace(':', '_')}{(sqlFormat ? _BackupExtPgText : _BackupExtPgCompressed)}";
            }

        /// <summary>
        /// This is the inverse of CreateBackupFileName. It takes the text between the first '~' and
        /// the next '.' after it and parses it with the same pattern, so the result has Kind
        /// Unspecified. If no '.' follows the '~', Substring receives a negative length and throws
        /// ArgumentOutOfRangeException rather than FormatException.
        /// </summary>
        public static DateTime GetBackupFileDate(string backupFileName)
            {
            if (!backupFileName.Contains("~"))
                {
                var ex = new FormatException(@"The backup file name is not in the expected format.");
                ex.Data["FileName"] = backupFileName;
                throw ex;
                }
            // "Global~2015-07-29T15_49_22.pgr"
            var firstDigit = backupFileName.IndexOf('~') + 1;
            return DateTime.ParseExact(
                backupFileName.Substring(firstDigit, backupFileName.IndexOf('.', firstDigit) - firstDigit),
                "yyyy-MM-ddTHH_mm_ss",
                CultureInfo.InvariantCulture);
            }

        /// <summary>
        /// Set once in the constructor. The archive setters below change only the database row, not
        /// these fields, so an instance keeps the values it was loaded with.
        /// </summary>
        public readonly int BackupID;
        public readonly int OperationID;

        public readonly DateTime? ArchiveStartUtc;
        public readonly DateTime? ArchiveEndUtc;

        public readonly DateTime? BackupStartUtc;
        public readonly DateTime? BackupEndUtc;

        public readonly string? BackupFileGlobal;
        public readonly string? BackupFileData;

        /// <summary>
        /// The connection string the record was read with; InsertNewBackupRecord and
        /// RecordArchiveDate write through it.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Any timestamp may be null, but a non-null one whose Kind is not Utc throws
        /// NotSupportedException, so local or unspecified times cannot enter an instance.
        /// </summary>
        internal Backup(int backupID, int operationID, DateTime? archiveStartUtc, DateTime? archiveEndUtc, DateTime? backupStartUtc, DateTime? backupEndUtc, string? backupFileGlobal, string? backupFileData, string connectionString)
            {
            if (archiveStartUtc.HasValue)
                {
                if (archiveStartUtc.Value.Kind != DateTimeKind.Utc)
                    {
                    throw new NotSupportedException("archiveStartUtc must have a DateTimeKind of Utc");
                    }
                }

            if (archiveEndUtc.HasValue)
                {
                if (archiveEndUtc.Value.Kind != DateTimeKind.Utc)
                    {
                    throw new NotSupportedException("archiveEndUtc must either be null or have a DateTimeKind of Utc");
                    }
                }

            if (backupStartUtc.HasValue)
                {
                if (backupStartUtc.Value.Kind != DateTimeKind.Utc)
                    {
                    throw new NotSupportedException("backupStartUtc must have a DateTimeKind of Utc");
                    }
                }

            if (backupEndUtc.HasValue)
                {
                if (backupEndUtc.Value.Kind != DateTimeKind.Utc)
                    {
                    throw new NotSupportedException("backupEndUtc must either be null or have a DateTimeKind of Utc");
                    }
                }

            BackupID = backupID;
            OperationID = operationID;

            ArchiveStartUtc = archiveStartUtc;
            ArchiveEndUtc = archiveEndUtc;

            BackupStartUtc = backupStartUtc;
            BackupEndUtc = backupEndUtc;

            BackupFileGlobal = backupFileGlobal;
            BackupFileData = backupFileData;

            _connectionString = connectionString;
            }


        /// <summary>
        /// A backup counts as archived only once its archive end time is recorded; a start time
        /// alone does not.
        /// </summary>
        public bool BackupHasBeenArchived() => ArchiveEndUtc.HasValue;


        // Might change if we're going to deal with differential backups
        public List<string> GetBackupFileList()
            => new List<string> { BackupFileData! };

        /// <summary>
        /// Passes the operation ID and both file names to the site.backup_insert stored procedure,
        /// plus one Int32 output parameter appended after the inputs. That output value is not read
        /// here, and BackupID keeps the value this instance was created with.
        /// </summary>
        public void InsertNewBackupRecord()
            {
            const string _QueryText = "site.backup_insert";

            var parameters = new List<NpgsqlParameter>
                {
                new NpgsqlParameter("prm_operation_id", OperationID),
                new NpgsqlParameter("prm_global_filename", BackupFileGlobal),
                new NpgsqlParameter("prm_data_filename", BackupFileData)
                    // Note: The SPROC fills the archive dates to NULL:
                };
            // Make text parameters citext:
            foreach (var param in parameters)
                {
                // Npgsql infers Text for string values. Switching them to Citext sends the file
                // names as case-insensitive text.
                if (param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Text)
                    {
                    param.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    }
                }

            // An unnamed output parameter. Size -1 places no length limit on it.
            var outputParam = new NpgsqlParameter
                {
                Direction = ParameterDirection.Output,
                DbType = DbType.Int32,
                Size = -1
                };

            parameters.Add(outputParam);

            NpgsqlHelper.ExecuteNonQuery(
                _connectionString,
                CommandType.StoredProcedure,
                _QueryText,
                parameters.ToArray());
            }

        public void SetArchiveStartDate() => RecordArchiveDate(true);
        public void SetArchiveEndDate() => RecordArchiveDate(false);
        /// <summary>
        /// The column name is spliced into the SQL, but it can only be one of the two literals
        /// chosen here. NOW() at time zone 'utc', cast to timestamp without time zone, stores UTC
        /// wall-clock time, which GetBackups reads back as UTC.
        /// </summary>
        private void RecordArchiveDate(bool recordStart)
            {
            var field = recordStart ? "archive_start_utc" : "archive_end_utc";

            var commandText = $"UPDATE site.backups SET {field} = CAST(NOW() at time zone 'utc' as timestamp without time zone) WHERE backup_id = :prm_backup_id";

            var parameters = new List<NpgsqlParameter> {
                new NpgsqlParameter("prm_backup_id", BackupID),
                };

            NpgsqlHelper.ExecuteNonQuery(
                _connectionString,
                CommandType.Text,
                commandText,
                parameters.ToArray());
            }
        }
}
