using System;

namespace Meltavex.Database.Management.PostgreSql
{
    /// <summary>
    /// Restricts Backup.GetBackups; a value left null or empty does not restrict it.
    /// </summary>
    [Serializable]
    public class BackupFilter
    {
        public int? BackupID { get; set; }
        public int? OperationID { get; set; }
        public DateTime? ArchiveStartMinUTC { get; set; }
        public DateTime? ArchiveStartMaxUTC { get; set; }
        public DateTime? ArchiveEndMinUTC { get; set; }
        public DateTime? ArchiveEndMaxUTC { get; set; }
        public DateTime? BackupStartMinUTC { get; set; }
        public DateTime? BackupStartMaxUTC { get; set; }
        public DateTime? BackupEndMinUTC { get; set; }
        public DateTime? BackupEndMaxUTC { get; set; }
        public string BackupFileGlobal { get; set; }
        public string BackupFileData { get; set; }
        public bool ExcludeFailures { get; set; }
        public bool OrderByMyRecentStartDate { get; set; }
    }
}
