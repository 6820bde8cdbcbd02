using RabbitMQ.InstallationSupport.Shell;

namespace RabbitMQ.InstallationSupport.Commands
{
    /// <summary>
    /// The uninstaller that the Erlang installer leaves in the root folder of the given version.
    /// </summary>
    public class ErlangUninstallerCommand : ShellCommand
    {
        public ErlangUninstallerCommand(System.Version erlangVersion)
        {
            BaseFolder = Current.FileSystem.GetErlangRootFolder(erlangVersion);
            ExecutionFile = "Uninstall.exe";
        }
    }
}
