using System;
using System.IO;
using Meltavex.Common.Configuration;

#nullable enable

namespace Meltavex.Database.Management.PostgreSql
{
    /// <summary>
    /// Backup folder settings for the "Main" or "Local" cluster, stored under the "Database
    /// Management" settings.
    /// </summary>
    public class DatabaseOfflineSettings
    {
        /// <summary>
        /// 1024 × 1024 × 1024 bytes, used as the free-space threshold.
        /// </summary>
        private const long BytesPerGigabyte = 1073741824L;

        private Meltavex.Common.Configuration.Settings _Settings;

        // Moved key names:
        private static string MovedMainBackupKeyName = "Moved Main Backup Folder";
        private static string MovedLocalBackupKeyName = "Moved Local Backup Folder";

        public readonly string ClusterDescription;

        /// <summary>
        /// Reads false when the key has never been written.
        /// </summary>
        public bool MainBackupMoved
            {
            get { return _Settings.Ubiquitous.GetBool(MovedMainBackupKeyName, defaultValue: false); }
            set { _Settings.Ubiquitous.SetBool(MovedMainBackupKeyName, value); }
            }

        public bool LocalBackupMoved
            {
            get { return _Settings.Ubiquitous.GetBool(MovedLocalBackupKeyName, defaultValue: false); }
            set { _Settings.Ubiquitous.SetBool(MovedLocalBackupKeyName, value); }
            }

        private string BackupPathKeyName
            {
            get { return $"Database Backups - {ClusterDescription}"; }
            }

        public DatabaseOfflineSettings(bool main)
            {
            _Settings = new Meltavex.Common.Configuration.Settings("Database Management");
            ClusterDescription = main ? "Main" : "Local";
            }

        /// <summary>
        /// Removes only the machine-scoped copy of the backup path key. The ubiquitous value that
        /// BackupDirectory reads is left alone: where both scopes are one store (the default
        /// registry stores), the copies are equal and nothing is deleted.
        /// </summary>
        public void CleanupOldSettings()
            {
            if (_Settings.Machine.Exists(BackupPathKeyName) && _Settings.Machine.GetString(BackupPathKeyName, string.Empty) != _Settings.Ubiquitous.GetString(BackupPathKeyName, string.Empty))
                {
                _Settings.Machine.DeleteSetting(BackupPathKeyName);
                }
            }

        /// <summary>
        /// For example, "MeltaVex\Backups\Main" when Tenant is null, because Path.Combine skips
        /// empty segments. With a tenant "T" it is "MeltaVex\T\Backups\Main".
        /// </summary>
        private string BackupDefaultRelativePath
            {
            get { return Path.Combine("MeltaVex", Meltavex.Common.Configuration.Settings.Tenant ?? string.Empty, "Backups", ClusterDescription); }
            }

        /// <summary>
        ///   <para>
        ///     Returns a path on an existing volume with free space to store a database backup.
        ///   </para>
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Checks the D drive, then the C drive, for more than 1GB of free space
        ///     and returns a path on the first appropriate volume.
        ///   </para>
        /// </remarks>
        /// <returns>
        ///   <para>
        ///     Null (Nothing in Visual Basic) if no drive has a query-able free space of at least 1 GB.
        ///     Otherwise, a <see cref="DirectoryInfo"/> that represents the directory
        ///     to store a database backup.
        ///   </para>
        /// </returns>
        public DirectoryInfo? FindDefaultBackupPath()
            {
            DirectoryInfo? path = null;

            //! Try D: (assume this has been provisioned with enough space).
            try
                {
                var driveD = new DriveInfo("D");
                // D may be a fixed or a network drive, but it must have strictly more than 1 GB
                // free.
                if (driveD.DriveType == DriveType.Fixed
                    || driveD.DriveType == DriveType.Network)
                    {
                    if (driveD.AvailableFreeSpace > BytesPerGigabyte)
                        {
                        path = new DirectoryInfo(Path.Combine(driveD.RootDirectory.FullName, BackupDefaultRelativePath));
                        return path;
                        }
                    }
                }
            catch (Exception)
                {
                // Ignore as we'll try C before failing. 
                }

            //! Now try C:.
            try
                {
                var driveC = new DriveInfo("C");
                // C must be a fixed drive; a network drive is not accepted here.
                if (driveC.DriveType == DriveType.Fixed
                    && driveC.AvailableFreeSpace > BytesPerGigabyte)
                    {
                    path = new DirectoryInfo(Path.Combine(driveC.RootDirectory.FullName, BackupDefaultRelativePath));
                    return path;
                    }
                }
            catch (Exception)
                {
                // Ignore, we'll return the appropriate result, below.
                }

            return path;
            }

        /// <summary>
        /// Creates the folder and saves its path so later reads reuse it. If no drive qualifies, it
        /// returns an empty string and saves nothing, so the next read searches again.
        /// </summary>
        private string MakeBackupDirectory(string regKeyName)
            {
            var sqlBackupDir = FindDefaultBackupPath();

            if (sqlBackupDir != null)
                {
                sqlBackupDir.Create();
                _Settings.Ubiquitous.SetString(regKeyName, sqlBackupDir.FullName);
                return sqlBackupDir.FullName;
                }
            return string.Empty;
            }

        /// <summary>
        /// This function is expected to be called only
        /// from the installer, so that we all insure
        /// that a valid backup path already exists.
        /// </summary>
        /// <param name="path"></param>
        public void SaveBackupLocation(string path)
            {
            _Settings.Ubiquitous.SetString(BackupPathKeyName, path);
            }

        /// <summary>
        /// This getter has side effects. It recreates a saved folder that no longer exists, or
        /// picks, creates and saves a default one.
        /// </summary>
        public string BackupDirectory
            {
            get
                {
                string keyValue = _Settings.Ubiquitous.GetString(BackupPathKeyName, string.Empty);

                // Try to retrieve an existing value from the registry:
                if (!string.IsNullOrWhiteSpace(keyValue))
                    {
                    var dir = new DirectoryInfo(keyValue);
                    if (!dir.Exists)
                        {
                        dir.Create();
                        }
                    return dir.FullName;
                    }

                return MakeBackupDirectory(BackupPathKeyName);
                }
            }

        /// <summary>
        /// True when the data folder and the backup folder have different parent folders. The
        /// comparison ignores case. Reading BackupDirectory may create the backup folder.
        /// </summary>
        public bool IsUniqueBackupDirectory(string dataDirectory)
            {
            var shaDir = new DirectoryInfo(dataDirectory);
            var bckupDir = new DirectoryInfo(BackupDirectory);

            return (!string.Equals(shaDir.Parent!.FullName,
                            bckupDir.Parent!.FullName,
                            StringComparison.CurrentCultureIgnoreCase)
            );
            }
        }
}
