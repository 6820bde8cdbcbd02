/*
 * Finds installed Erlang and RabbitMQ versions by listing folders under Program Files and parsing
 * the part of each folder name that follows a known prefix. It reads versions from installer file
 * names the same way. Each interface member forwards to a protected virtual method, so a subclass
 * can replace any step. All paths come from Current.FileSystem, which must be set first.
 */
using RabbitMQ.InstallationSupport.Shell;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RabbitMQ.InstallationSupport
{
    public class VersionManager : IVersionManager
    {
        IEnumerable<System.Version> IVersionManager.GetInstalledErlangVersions()
        {
            return GetInstalledErlangVersions();
        }

        IEnumerable<System.Version> IVersionManager.GetInstalledRabbitMqVersions() => GetInstalledRabbitMqVersions();

        System.Version IVersionManager.GetRabbitMqVersionFromInstallerFilePath(string filePath)
        {
            return GetRabbitMqVersionFromInstallerFilePath(filePath);
        }

        System.Version IVersionManager.GetErlangVersionFromInstallerFilePath(string filePath)
        {
            return GetErlangVersionFromInstallerFilePath(filePath);
        }

        protected virtual IEnumerable<System.Version> GetInstalledErlangVersions()
        {
            var installedVersions = new List<System.Version>();

            // Old-style installs each have an erl-<version> folder, so erl-24.3 yields 24.3.
            var directories = Current.FileSystem.GetDirectories(Current.FileSystem.ProgramFilesFolder, FileSystem.ErlangFolderPrefix + "*", SearchOption.TopDirectoryOnly);
            var inPerFolderVersions = GetVersions(directories, FileSystem.ErlangFolderPrefix);
            installedVersions.AddRange(inPerFolderVersions);

            // Newer installs share one folder, so the version comes from the product version of
            // its Uninstall.exe. Both sources are combined, so the list can hold several versions.
            var erlangRootFolder = Path.Combine(Path.Combine(Current.FileSystem.ProgramFilesFolder, FileSystem.ErlangFolderName), "Uninstall.exe");
            if (Current.FileSystem.FileExists(erlangRootFolder))
            {
                string fileVersion = Current.FileSystem.GetFileProductVersion(erlangRootFolder);
                if (fileVersion is object)
                {
                    // The Version constructor throws on a product version it cannot parse, for
                    // example one with a non-numeric part.
                    installedVersions.Add(new System.Version(fileVersion));
                }
            }

            return installedVersions;
        }

        protected virtual IEnumerable<System.Version> GetInstalledRabbitMqVersions()
        {
            // rabbitmq_server-3.12.2 below the RabbitMQ Server folder yields 3.12.2.
            var directories = Current.FileSystem.GetDirectories(Current.FileSystem.ProgramFilesFolder + "\\RabbitMQ Server", FileSystem.RabbitMqServerFolderPrefix + "*", SearchOption.TopDirectoryOnly);
            return GetVersions(directories, FileSystem.RabbitMqServerFolderPrefix);
        }

        protected virtual System.Version GetRabbitMqVersionFromInstallerFilePath(string filePath)
        {
            // The extension is dropped first, so rabbitmq-server-3.12.2.exe yields 3.12.2.
            return GetVersionFromFileName(Path.GetFileNameWithoutExtension(filePath), FileSystem.RabbitMqInstallerFileNamePrefix);
        }

        protected virtual System.Version GetErlangVersionFromInstallerFilePath(string filePath)
        {
            // otp_win64_26.1.exe yields 26.1.
            return GetVersionFromFileName(Path.GetFileNameWithoutExtension(filePath), FileSystem.ErlangInstallerFileNamePrefix);
        }

        protected virtual IEnumerable<System.Version> GetVersions(string[] folders, string filePrefix)
        {
            // ToArray parses every folder at once, so a bad name throws here and not later during
            // enumeration.
            return folders.Select(folder =>
            {
                return GetVersionFromFileName(Path.GetFileName(folder), filePrefix);
            }).ToArray();
        }

        protected virtual System.Version GetVersionFromFileName(string filePath, string filePrefix)
        {
            // Drops as many leading characters as the prefix has. Version.Parse needs two to four
            // numeric parts, so 3.12.2 parses, while 26 or 3.12-rc throw.
            return System.Version.Parse(filePath.Remove(0, filePrefix.Length));
        }
    }
}
