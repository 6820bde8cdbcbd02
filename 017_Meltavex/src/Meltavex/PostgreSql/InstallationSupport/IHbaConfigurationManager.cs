/*
 * Declares operations on access-file entries keyed by user name. They reject trust authentication,
 * test whether a user is listed, set a user's access with optional replication and a separate
 * loopback method, and read back a user's loopback and remote methods as strings.
 */
namespace Meltavex.PostgreSql.InstallationSupport
{
    public interface IHbaConfigurationManager
    {
        void AssertNoTrustAuthentication();
        bool IsUserListedInAccessFile(bool main, string userName);
        void SetUserAccess(string userName, bool includeReplication, PgAuthenticationMethod accessMethod);
        void SetUserAccess(string hbaFolder, string userName, bool includeReplication, PgAuthenticationMethod accessMethod);
        void SetUserAccess(string hbaFolder, string userName, bool includeReplication, PgAuthenticationMethod accessMethod, PgAuthenticationMethod loopBackAccessMethod);
        bool TryGetUserAuthenticationMethods(bool main, string userName, out string loopbackAuthMethod, out string remoteAuthMethod);
    }
}
