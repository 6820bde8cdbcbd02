/*
 * Maps the installer's file-system needs onto System.IO and the Windows environment. It builds the
 * Program Files, profile, installer and RabbitMQ node data paths, and wraps the directory, file
 * and attribute operations that the scenarios and version manager call through Current.FileSystem.
 * The node data root is computed once on first use from the preferred data drive and the tenant,
 * and the backup and config paths are derived from it. Listing calls return empty arrays for
 * missing folders, while create, delete and copy calls let System.IO exceptions through.
 */
using Meltavex.Common.Configuration;
using System;
using System.Diagnostics;
using System.IO;

namespace RabbitMQ.InstallationSupport.Shell
{
    public class FileSystem : IFileSystem
    {
        /// <summary>
        /// %ProgramW6432% names the 64-bit Program Files folder even in a 32-bit process, and the
        /// trailing backslash stays part of the value.
        /// </summary>
        private string ProgramFilesFolder { get; } = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%\");

        private readonly string _dbProductInstallPath;
        private string _rabbitMqNodeDataRootFolder;

        /// <summary>
        /// The version manager strips these prefixes to parse versions from folder and installer
        /// names, so changing one changes which folders and versions are found.
        /// </summary>
        public static readonly string RabbitMqServerFolderPrefix = "rabbitmq_server-";
        public static readonly string ErlangFolderPrefix = "erl-";

        public static readonly string ErlangFolderName = "Erlang OTP";
        public static readonly string RabbitMqInstallerFileNamePrefix = "rabbitmq-server-";
        public static readonly string ErlangInstallerFileNamePrefix = "otp_win64_";
        public static readonly string RabbitMqServerFolderName = "RabbitMQ Server";
        public static readonly string ErlangCookiFileName = ".erlang.cookie";
        public static readonly string ErlangHomeEnvironmentVariableName = "ERLANG_HOME";
        /// <summary>
        /// Profile folder of the LocalSystem account, which the system-side cookie path is built
        /// on.
        /// </summary>
        private string WindowsSystemProfileFolder { get; } = Environment.ExpandEnvironmentVariables(@"%windir%\system32\config\systemprofile\");

        
        /// <summary>
        /// Computed lazily and cached; the setter can replace the cached value, and a blank value
        /// makes the next read compute it again.
        /// </summary>
        private string RabbitMqNodeDataRootFolder
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_rabbitMqNodeDataRootFolder))
                {
                    var baseDir = GetPreferableDiskNameForData();
                    // A null tenant becomes an empty segment, which Path.Combine skips. So drive
                    // D:\ with tenant T1 gives D:\RabbitMQ\T1\Node Data, and with no tenant it
                    // gives D:\RabbitMQ\Node Data.
                    var technicalTenantName = Settings.Tenant ?? string.Empty;
                    //This folder does not contain company name, because we cannot determine it at the installation time
                    _rabbitMqNodeDataRootFolder = Path.Combine(baseDir, "RabbitMQ", technicalTenantName, "Node Data");
                }
                return _rabbitMqNodeDataRootFolder;
            }

            set => _rabbitMqNodeDataRootFolder = value;
        }

        /// <summary>
        /// Defaults to the system drive root, such as C:\. It switches to D:\ only when D is a
        /// fixed or network drive with more than 1 GiB (1073741824 bytes) free. A
        /// DriveNotFoundException keeps the default, and any other exception propagates.
        /// </summary>
        public static string GetPreferableDiskNameForData()
        {
            var disk = Environment.GetEnvironmentVariable("systemdrive") + "\\";
            try
            {
                const int minDriveSpace = 1024 * 1024* 1024;
                var drive = new DriveInfo("D");
                if (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Network)
                {
                    if (drive.AvailableFreeSpace > minDriveSpace)
                    {
                        disk = drive.RootDirectory.FullName;
                    }
                }
            }
            catch (DriveNotFoundException)
            {
            }
            return disk;
        }

        string IFileSystem.ProgramFilesFolder => ProgramFilesFolder;

        /// <summary>
        /// Installers sit under Server\x64 below the product install path, and copies for installed
        /// versions sit in its Installed subfolder.
        /// </summary>
        string IFileSystem.InstallersFolder => Path.Combine(_dbProductInstallPath, "Server", "x64");
        
        string IFileSystem.InstalledVersionsInstallersFolder => Path.Combine(_dbProductInstallPath, "Server", "x64", "Installed");

        string IFileSystem.UserProfileFolder { get; } = Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\");

        string IFileSystem.RabbitMqProductRootFolder { get; }


        string IFileSystem.RabbitMqNodeDataRootFolder => RabbitMqNodeDataRootFolder;

        /// <summary>
        /// The backup folder is a sibling of the node data folder, so D:\RabbitMQ\T1\Node Data
        /// gives D:\RabbitMQ\T1\Node Temp Backup.
        /// </summary>
        string IFileSystem.RabbitMqNodeBackupFolder => Path.Combine(new DirectoryInfo(RabbitMqNodeDataRootFolder).Parent.FullName, "Node Temp Backup");

        string IFileSystem.RabbitMqNodeConfigFilePath => Path.Combine(RabbitMqNodeDataRootFolder, "rabbitmq.conf");

        string IFileSystem.WindowsSystemProfileFolder => WindowsSystemProfileFolder;

        /// <summary>
        /// Uses the profile of the account running this process, unlike the fixed system-profile
        /// path below.
        /// </summary>
        string IFileSystem.ErlangCookieInUserFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ErlangCookiFileName);

        string IFileSystem.ErlangCookieInSystemFolderPath => Path.Combine(WindowsSystemProfileFolder, ErlangCookiFileName);

        /// <summary>
        /// A missing folder yields an empty array instead of the DirectoryNotFoundException that
        /// Directory.GetDirectories would throw.
        /// </summary>
        string[] IFileSystem.GetDirectories(string path, string searchPattern, SearchOption searchOptions)
        {
            if (!Directory.Exists(path))
            {
                return Array.Empty<string>();
            }
            return Directory.GetDirectories(path, searchPattern, searchOptions);
        }

        string[] IFileSystem.GetFiles(string path, string searchPattern, SearchOption searchOptions)
        {
            if (!Directory.Exists(path))
            {
                return Array.Empty<string>();
            }
            return Directory.GetFiles(path, searchPattern, searchOptions);
        }

        /// <summary>
        /// The result is null for a file without a version resource, and the version manager checks
        /// for that.
        /// </summary>
        string IFileSystem.GetFileProductVersion(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).ProductVersion;
        }

        bool IFileSystem.DirectoryExists(string path) => Directory.Exists(path);

        bool IFileSystem.FileExists(string path) => File.Exists(path);

        void IFileSystem.CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        void IFileSystem.DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        void IFileSystem.CreateTextFile(string path, string content)
        {
            File.WriteAllText(path, content);
        }

        void IFileSystem.DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Create does nothing if the target already exists. The private overload then copies the
        /// contents depth first, creating each subdirectory before filling it.
        /// </summary>
        void IFileSystem.CopyDirectoryWithFilesRecursively(string sourceDirectoryPath, string copyToPath)
        {
            var directoryInfo = new DirectoryInfo(sourceDirectoryPath);
            var copyTo = new DirectoryInfo(copyToPath);
            copyTo.Create();
            CopyDirectoryWithFilesRecursively(directoryInfo, copyTo);
        }

        private void CopyDirectoryWithFilesRecursively(DirectoryInfo sourceDirectory, DirectoryInfo copyTo)
        {
            foreach (var directory in sourceDirectory.GetDirectories())
            {
                CopyDirectoryWithFilesRecursively(directory, copyTo.CreateSubdirectory(directory.Name));
            }

            foreach (var file in sourceDirectory.GetFiles())
            {
                // CopyTo without overwrite throws if a file with the same name already exists in
                // the target.
                file.CopyTo(Path.Combine(copyTo.FullName, file.Name));
            }
        }

        /// <summary>
        /// Version 3.12.2 gives &lt;Program Files&gt;\RabbitMQ Server\rabbitmq_server-3.12.2\sbin.
        /// </summary>
        string IFileSystem.GetRabbitMqBinariesFolder(System.Version rabbitMqVersion)
        {
            var folder = Path.Combine(
                ProgramFilesFolder,
                RabbitMqServerFolderName,
                $"{RabbitMqServerFolderPrefix}{rabbitMqVersion}",
                "sbin");

            return folder;
        }

        string IFileSystem.GetErlangRootFolder(System.Version installedErlangVersion)
        {
            // 24.3 gives erl-24.3, while 26.1 gives the shared folder name Erlang OTP.
            var hasNewNamingConvention = installedErlangVersion.Major >= 25;
            var folderName = hasNewNamingConvention ? ErlangFolderName : $"{ErlangFolderPrefix}{installedErlangVersion}";

            var root = Path.Combine(ProgramFilesFolder, folderName);
            return root;
        }

        void IFileSystem.MakeFileEditable(string path)
        {
            // make file editable
            var fileAttributes = File.GetAttributes(path);
            // Clears only the ReadOnly bit and keeps every other attribute.
            File.SetAttributes(path, fileAttributes & ~FileAttributes.ReadOnly);
        }

        void IFileSystem.MakeFileReadonly(string path)
        {
            // make file read-only
            var fileAttributes = File.GetAttributes(path);
            // Sets only the ReadOnly bit, leaving the other attributes as they were.
            File.SetAttributes(path, fileAttributes | FileAttributes.ReadOnly);
        }

        void IFileSystem.CopyFile(string sourcePath, string destinationPath)
        {
            // Overwrites an existing destination file instead of throwing.
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }
    }
}
