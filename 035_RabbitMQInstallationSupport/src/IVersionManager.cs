using System.Collections.Generic;

namespace RabbitMQ.InstallationSupport
{
    /// <summary>
    /// Versions of the installed Erlang and RabbitMQ, and of installer files by their names.
    /// </summary>
    public interface IVersionManager
    {
        IEnumerable<System.Version> GetInstalledErlangVersions();
        IEnumerable<System.Version> GetInstalledRabbitMqVersions();
        System.Version GetRabbitMqVersionFromInstallerFilePath(string filePath);
        System.Version GetErlangVersionFromInstallerFilePath(string filePath);
    }
}
