namespace Meltavex.Database.Management.PostgreSql
{

    /// <summary>
    /// Represents all the operations that can be run against PostgreSQL.
    /// </summary>
    public class PostgreSQLOperations
        {
        /// <summary>
        /// Each value is the display name of one maintenance operation.
        /// </summary>
        public static string ReIndex = "Rebuild Indexes";
        public static string ReIndexPartial = "Rebuild Indexes (Minimal)";
        public static string VacuumAnalyze = "Vacuum Analyze";
        /// <summary>
        /// This is the operation which will be run when a user creates a backup in the admin console.
        /// </summary>
        public static string LogicalBackup = "Backup";
        public static string UpdatePostgreSQL = "Update PostgreSQL";
        public static string AuditPartionMaintenance = "Verify Audit Table Configuration";
        public static string DeleteToArchiveFiles = "Delete toArchive Files";
        }
}
