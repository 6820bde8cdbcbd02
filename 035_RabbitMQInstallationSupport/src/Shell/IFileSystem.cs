using System.IO;

namespace RabbitMQ.InstallationSupport.Shell
{
    /// <summary>
    /// The folders and file operations the RabbitMQ and Erlang installation steps work with.
    /// </summary>
    public interface IFileSystem
    {
        string ProgramFilesFolder { get; }
        string InstallersFolder { get; }
        string InstalledVersionsInstallersFolder { get; }
        string UserProfileFolder { get; }
        string RabbitMqProductRootFolder { get; }
        string RabbitMqNodeDataRootFolder { get; }
        string RabbitMqNodeBackupFolder { get; }
        string RabbitMqNodeConfigFilePath { get; }
        string WindowsSystemProfileFolder { get; }
        string ErlangCookieInUserFolderPath { get; }
        string ErlangCookieInSystemFolderPath { get; }

        string[] GetDirectories(string path, string searchPattern, SearchOption searchOptions);
        string[] GetFiles(string path, string searchPattern, SearchOption searchOptions);
        string GetFileProductVersion(string path);
        bool DirectoryExists(string path);
        bool FileExists(string path);
        void CreateDirectory(string path);
        void DeleteDirectory(string path, bool recursive);
        void CreateTextFile(string path, string content);
        void DeleteFile(string path);
        void CopyDirectoryWithFilesRecursively(string sourceDirectoryPath, string copyToPath);
        string GetRabbitMqBinariesFolder(System.Version rabbitMqVersion);
        string GetErlangRootFolder(System.Version installedErlangVersion);
        void MakeFileEditable(string path);
        void MakeFileReadonly(string path);
        void CopyFile(string sourcePath, string destinationPath);
    }
}
