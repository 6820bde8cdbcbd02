using Meltavex.PostgreSql.InstallationSupport;

namespace Meltavex.Database.Management.PostgreSql;

/// <summary>
/// One PostgreSQL database cluster as maintenance sees it. GetDatabases returns every cluster to
/// process, each as its own instance.
/// </summary>
public interface IPgDatabase
{
    IPgDatabase[] GetDatabases();

    bool IsMain { get; }

    /// <summary>
    /// Verifies whether or not the database is running on this machine.
    /// </summary>
    /// <returns>True if the database is running.</returns>
    bool IsRunning();

    /// <summary>
    /// Verifies whether or not the database instance is operating in recovery.
    /// </summary>
    /// <returns>True if the database is in standby replication mode.</returns>
    bool IsInRecovery();

    /// <summary>
    /// Updates the database role.  Creates the role if it does not exist.
    /// </summary>
    void UpdateRoleAccess(string userName, string password, string loginRole, PgAuthenticationMethod accessMethod);

    /// <summary>
    /// Unlike UpdateRoleAccess, this takes no password or login role.
    /// </summary>
    void EnsureUserIsListedInHBA(string userName, PgAuthenticationMethod accessMethod);
}
