/*
 * Locates and unpacks PostgreSQL and pgAdmin zip archives during installation. Archives are chosen
 * from VersionManager by matching feature version, then extracted into a target directory. The
 * result is then flattened: when the zip produces a top-level "pgsql" folder, its contents are
 * moved up into the target and the folder is removed. GetInstallPackageRoot finds the directory
 * holding the install packages and caches it for the whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PostgreSQL.Data.Helper;

namespace Meltavex.PostgreSql.InstallationSupport
{
    public class PostgreSqlFileManager
    {
        /// <summary>
        /// Process-wide cache, filled by GetInstallPackageRoot on its first successful search.
        /// </summary>
        private static String _InstallationPackageRoot;

        /// <summary>
        /// Keeps archives whose FeatureVersion equals that of compatibleVersion, sorts them by full
        /// Version descending and returns the highest, or null when none match.
        /// </summary>
        public VersionManager.PostgreSqlArchive GetNewestCompatibleArchive(PgSqlVersion compatibleVersion)
        {
            IEnumerable<VersionManager.PostgreSqlArchive> list = VersionManager.FindAvailableArchives()
                .Where(a => a.Version.FeatureVersion == compatibleVersion.FeatureVersion)
                .OrderByDescending(a => a.Version);

            return list.FirstOrDefault();
        }

        public void ExtractPostgreSQLArchive(String zipFileWPath, string targetDir)
        {
            ExtractPostgreSQLArchive(zipFileWPath, targetDir, false);
        }

        public void ExtractPgAdmin3(String zipFileWithPath, String targetDir)
        {
            // Only in developer mode, and only when the given zip is missing, the file name is
            // retried under an "Install Packages" subfolder of the zip's directory. If that also
            // fails, only a trace is written and the extraction below throws.
            if (!File.Exists(zipFileWithPath) && VersionManager.DeveloperMode)
            {
                // Hard code to get the Production Install Packages location based off the zip file name
                var baseDirectory = Path.GetDirectoryName(zipFileWithPath);
                var installPackageDir = Path.Combine(baseDirectory, "Install Packages");
                if (Directory.Exists(installPackageDir))
                {
                    var filename = Path.GetFileName(zipFileWithPath);
                    zipFileWithPath = Path.Combine(installPackageDir, filename);
                    if (!File.Exists(zipFileWithPath))
                    {
                        Trace.WriteLine("Unable to find the pgAdmin zip archive at " + zipFileWithPath);
                    }
                }
            }

            ZipFile.ExtractToDirectory(zipFileWithPath, targetDir);
            
            // There is a PgSql folder created we need to move all the files out of
            var pgsqlFolderPath = Path.Combine(targetDir, "pgsql");
            if (Directory.Exists(pgsqlFolderPath))
            {
                MoveAll(pgsqlFolderPath, targetDir);
                Directory.Delete(pgsqlFolderPath);
            }
        }

        /// <summary>
        /// With clearTargetLocationFirst, the whole target directory is deleted first, because the
        /// extraction throws when a file it would write already exists. The extraction then
        /// recreates the directory.
        /// </summary>
        public void ExtractPostgreSQLArchive(String zipFileWPath, string targetDir, bool clearTargetLocationFirst)
        {
            if (clearTargetLocationFirst && Directory.Exists(targetDir))
            {
                DeleteAll(targetDir);
            }

            ZipFile.ExtractToDirectory(zipFileWPath, targetDir);

            // There is a PgSql folder created we need to move all the files out of
            var pgsqlFolderPath = Path.Combine(targetDir, "pgsql");
            if (Directory.Exists(pgsqlFolderPath))
            {
                MoveAll(pgsqlFolderPath, targetDir);
                Directory.Delete(pgsqlFolderPath);
            }
        }

        /// <summary>
        /// Moves only the direct children, files first and then subdirectories, so nested content
        /// travels with its folder; a name already present in the target makes the move throw.
        /// Afterwards the source is empty, which lets the non-recursive Directory.Delete in the
        /// callers succeed.
        /// </summary>
        private void MoveAll(string sourceFolder, string targetFolder)
        {
            foreach (string filePath in Directory.GetFiles(sourceFolder))
            {
                File.Move(filePath, Path.Combine(targetFolder, Path.GetFileName(filePath)));
            }

            foreach (string directoryPath in Directory.GetDirectories(sourceFolder))
            {
                Directory.Move(directoryPath, Path.Combine(targetFolder, Path.GetFileName(directoryPath)));
            }
        }

        /// <summary>
        /// Depth-first removal that resets each file, and finally the directory itself, to Normal
        /// attributes so read-only entries can be deleted. The given directory is removed too, not
        /// just emptied.
        /// </summary>
        private void DeleteAll(String directoryToDelete)
        {
            foreach (String filePath in Directory.GetFiles(directoryToDelete))
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }
            foreach (String directoryPath in Directory.GetDirectories(directoryToDelete))
            {
                DeleteAll(directoryPath);
            }
            File.SetAttributes(directoryToDelete, FileAttributes.Normal);
            Directory.Delete(directoryToDelete);
        }

        /// <summary>
        /// The first choice is DBProductInstallPath\Server\Install Packages, if it holds at least
        /// one file anywhere beneath it. Failing that, its parent Server folder is used if it has
        /// an x64 subfolder containing a *windows-x64-binaries.zip. The chosen directory is cached.
        /// When neither matches, DirectoryNotFoundException is thrown and nothing is cached, so the
        /// next call searches again.
        /// </summary>
        public static String GetInstallPackageRoot()
        {
            if (String.IsNullOrEmpty(_InstallationPackageRoot))
            {
                // Identify PostgreSQL Install Location
                var primarySearchPath = Path.Combine(PgSqlSettings.Current.DBProductInstallPath, "Server", "Install Packages");
                var primarySearchPathIsValidDirectory = Directory.Exists(primarySearchPath) &&
                                                        Directory.GetFiles(primarySearchPath, "*.*",
                                                                             SearchOption.AllDirectories).Any();

                if (primarySearchPathIsValidDirectory)
                {
                    _InstallationPackageRoot = primarySearchPath;
                    return _InstallationPackageRoot;
                }

                var tertiarySearchPath = String.IsNullOrEmpty(primarySearchPath) ? String.Empty : Directory.GetParent(primarySearchPath).FullName;
                if (!String.IsNullOrEmpty(tertiarySearchPath))
                {
                    var possiblePath = Path.Combine(tertiarySearchPath, "x64");
                    if (Directory.Exists(possiblePath) && Directory.GetFiles(possiblePath, "*windows-x64-binaries.zip").Any())
                    {
                        // Going up one level, in the local install folder structure there will always be a X64 folder with the files
                        _InstallationPackageRoot = tertiarySearchPath;
                        return _InstallationPackageRoot;
                    }
                }
                
                throw new DirectoryNotFoundException("The location of the Install Packages directory could not be located.");
            }
            return _InstallationPackageRoot;
        }
    }
}
