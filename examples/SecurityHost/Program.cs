// The host's part for the security services, and no more: each service hosted with RemotingServer under its
// ServiceNames name (SecureProxy's unwrapper under "SecureRemotingService"), session maintenance, the SSO configuration
// processors and the JWT validator they feed started, then it waits.
using System;
using System.Threading;
using Meltavex.Common.Configuration;
using Meltavex.Remoting.Server.Wcf;
using Meltavex.Security;
using Meltavex.Security.Configuration;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.Examples
{
    public static class SecurityHost
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            // A host run as root or the system user names its certificates by the machine SID (MachineIdentifier.CurrentMachineSid(),
            // which License.LocalMachineSID holds).
            CertificateDistinguishedNameHelper.MachineSID = License.LocalMachineSID;
            Start(port);
            ConfigurationManager.Start(false);
            Console.WriteLine("Security services on 127.0.0.1:{0}.", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            RemotingServer.HostObjectForRemoteAccess<IAuthentication, AuthenticationService>(ServiceNames.AuthenticationService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IAuthorization, AuthorizationService>(ServiceNames.AuthorizationService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IUserData, UserDataService>(ServiceNames.UserDataService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IRoleData, RoleDataService>(ServiceNames.RoleDataService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IProductData, ProductDataService>(ServiceNames.ProductDataService.ToString());
            RemotingServer.HostObjectForRemoteAccess<ISecuritySettings, SecuritySettingsService>(ServiceNames.SecuritySettingsService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IMedicalGroupData, MedicalGroupDataService>(ServiceNames.MedicalGroupDataService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IPatientGroupData, PatientGroupDataService>(ServiceNames.PatientGroupDataService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IFacilityData, FacilityDataService>(ServiceNames.FacilityDataService.ToString());
            RemotingServer.HostObjectForRemoteAccess<IDepartmentDataInternal, DepartmentDataService>(ServiceNames.DepartmentDataService.ToString());
            RemotingServer.HostObjectForRemoteAccess<ILdapAdministration, LdapAdministrationService>(ServiceNames.LdapAdministrationService.ToString());
            RemotingServer.HostObjectForRemoteAccess<ISecureRemotingHelper, SecureRemotingHelper>("SecureRemotingService");
            RemotingServer.StartHost(port, false, null);

            AuthenticationSessionProvider.Manage();
            ConfigurationManager.Add(SSOClientConfigurationProcessor.Current);
            ConfigurationManager.Add(SSOServerConfigurationProcessor.Current);
            AuthenticationProvider.JwtValidator = new JWTValidator(() => SSOServerConfigurationProcessor.Current.Configuration);
        }
    }
}
