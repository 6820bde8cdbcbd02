// Stand-in for TELBEVEX, the vendor's activation server (not in this tree). It serves IInstallationStore as "InstallationStore"
// over the code's own WCF RemotingServer (020, Kestrel with the CoreWCF stand-in), reached at http://127.0.0.1:<port>/InstallationStore.
// It authorizes nothing: Authorize always throws InvalidPasswordException, which RemotingServer's ErrorHandler names in the fault
// and the client rethrows, so the wizard shows "Installation Failed: Invalid activation key". IsAuthorized and TryGetSiteCode
// answer no; registration and status updates are refused. Start: mono Telbevex.exe <port>   (runs until its standard input closes)
using System;
using Meltavex.Common.Installation;
using Meltavex.Common.Interfaces;
using Meltavex.Remoting.Server.Wcf;
using Meltavex.Security.Exceptions;

namespace Meltavex.Stubs.Telbevex
{
    public class RefusingInstallationStore : IInstallationStore
    {
        public const string Refusal = "The activation key was refused: this TELBEVEX stand-in authorizes no machine.";

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: Telbevex.exe <port>");
                return 2;
            }
            RemotingServer.HostObjectForRemoteAccess<IInstallationStore, RefusingInstallationStore>("InstallationStore");
            RemotingServer.StartHost(port, false, null);
            Console.WriteLine("TELBEVEX stand-in at http://127.0.0.1:{0}/InstallationStore", port);
            while (Console.In.ReadLine() != null)
            {
            }
            RemotingServer.StopHost();
            return 0;
        }

        public TelbevexPostAuthInstallInfo Authorize(MachineInfo machineInfo, string activationKey) => throw new InvalidPasswordException(Refusal);

        public bool IsAuthorized(MachineIdentifier machineIdentifier) => false;

        public bool IsAuthorized(MachineIdentifier machineIdentifier, string publicKey) => false;

        public bool IsAuthorized(string computerSID, string computerName, string siteCode) => false;

        public bool TryGetSiteCode(MachineIdentifier machineIdentifier, out string siteCode)
        {
            siteCode = null;
            return false;
        }

        public void Register(MachineIdentifier machineIdentifier) => throw new NotSupportedException(Refusal);

        public void Register(string computerSID, string computerName, string siteCode) => throw new NotSupportedException(Refusal);

        public void UpdateInstallationStatus(InstallationResult result) => throw new NotSupportedException(Refusal);

        public void UpdateInstallationStatus(MachineIdentifier machineID, InstallationManifest status) => throw new NotSupportedException(Refusal);
    }
}
