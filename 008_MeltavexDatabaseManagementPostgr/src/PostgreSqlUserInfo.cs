/*
 * Holds one PostgreSQL user's state: whether it exists, role flags, access-file presence, and
 * authentication methods for normal and loopback connections.
 */
namespace Meltavex.Database.Management.PostgreSql;

public class PostgreSqlUserInfo
{
    public bool ForMain { get; set; }
    public string UserName { get; set; }
    public bool Exists { get; set; } = false;
    public bool ExistsAccessFile { get; set; } = false;
    public bool IsSuperuser { get; set; } = false;
    public bool IsReplicationUser { get; set; } = false;
    public bool IsDisabled { get; set; } = false;
    /// <summary>
    /// Derived from IsDisabled, so it cannot be set separately and always gives the opposite value.
    /// </summary>
    public bool IsEnabled => !IsDisabled;
    public string AuthenticationMethod { get; set; }
    public string LoopbackAuthenticationMethod { get; set; }
}
