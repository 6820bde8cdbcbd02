/*
 * Reads and creates PostgreSQL login roles and their pg_hba access entries for the main or other
 * cluster chosen at construction. User names are lowercased before lookups and role creation, so
 * lookups match the roles this class creates. CreateUser first reads the current role through
 * GetDbUserInfo, then issues CREATE or ALTER ROLE only when needed, and writes an access entry
 * only when the user is not already listed. The ManagedUserInfo overloads convert through
 * ToPostgreSqlUserInfo first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using Meltavex.Data;
using Meltavex.Data.Npgsql;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Integration.Site;
using Meltavex.PostgreSql.InstallationSupport;
using PostgreSQL.Data.Helper;

namespace Meltavex.Database.Management.PostgreSql;

public class PgUserStore
{
    private readonly PgDatabase _db;
    private readonly PgSqlVersion _postgreSqlVersion;

    public PgUserStore(bool main, PgSqlVersion postgreSqlVersion)
    {
        // A null version falls back to the current version in PgSqlSettings, which selects the HBA
        // manager used by the other methods.
        _postgreSqlVersion = postgreSqlVersion ?? PgSqlSettings.Current.CurrentVersion;
        _db = new PgDatabase(main);
    }

    public bool UserExists(string userName)
    {
        userName = userName.ToLower();
        const string sql = "SELECT COUNT(*) FROM pg_roles WHERE rolname = :prm_username";
        var parameters = new List<NpgsqlParameter> { new("prm_username", userName) };

        // COUNT(*) comes back as bigint, hence the cast to long.
        return ((long)NpgsqlHelper.ExecuteScalar(_db.ConnectionString, CommandType.Text, sql, parameters.ToArray()) > 0);
    }

    public PostgreSqlUserInfo GetDbUserInfo(string userName)
    {
        userName = userName.ToLower();
        const string sql = "SELECT rolname, rolsuper, rolreplication, rolcanlogin FROM pg_roles WHERE rolname = :prm_username";
        var parameters = new List<NpgsqlParameter> { new("prm_username", userName) };
        var hbaManager = HbaConfigurationManager.CreateManager(_postgreSqlVersion);

        using var dr = NpgsqlHelper.ExecuteReader(_db.ConnectionString, CommandType.Text, sql, parameters.ToArray());
        // rolname is unique in pg_roles, so at most one row is read, and no row returns null.
        // rolcanlogin is inverted into IsDisabled. The authentication methods stay unset unless
        // the user is listed in the access file and both can be read.
        while (dr.Read())
        {
            var user = new PostgreSqlUserInfo
            {
                Exists = true,
                UserName = dr.GetString(0),
                ForMain = _db.IsMain,
                IsReplicationUser = dr.GetBoolean(2),
                IsSuperuser = dr.GetBoolean(1),
                IsDisabled = !dr.GetBoolean(3)
            };
            user.ExistsAccessFile = hbaManager.IsUserListedInAccessFile(_db.IsMain, user.UserName);

            if (user.ExistsAccessFile && hbaManager.TryGetUserAuthenticationMethods(_db.IsMain, user.UserName, out var loopbackMethod, out var authMethod))
            {
                user.LoopbackAuthenticationMethod = loopbackMethod;
                user.AuthenticationMethod = authMethod;
            }

            return user;
        }
        return null;
    }

    public void CreateUser(PostgreSqlUserInfo userInfo)
    {
        userInfo.UserName = userInfo.UserName.ToLower();
        var dbUser = this.GetDbUserInfo(userInfo.UserName);
        string create = null;
        bool createAccess;
        // With no existing role, a CREATE runs and an access entry is written. For an existing
        // role, ALTER runs only if the superuser, enabled or replication flag differs, and the
        // access entry is written only when missing. Otherwise nothing changes.
        if (dbUser == null)
        {
            create = "CREATE";
            createAccess = true;
        }
        else
        {
            if ((dbUser.IsSuperuser != userInfo.IsSuperuser) ||
                (dbUser.IsEnabled != userInfo.IsEnabled) ||
                (dbUser.IsReplicationUser != userInfo.IsReplicationUser)
               )
            {
                create = "ALTER";
            }

            createAccess = !dbUser.ExistsAccessFile;
        }

        if (!string.IsNullOrWhiteSpace(create))
        {
            string parameters = GetPostgreSqlDllUserAttributes(userInfo);

            // The name is double-quoted with embedded quotes doubled, so it stays one identifier.
            // Example for a non-superuser without replication: CREATE ROLE "app" LOGIN
            // NOSUPERUSER INHERIT NOCREATEDB NOCREATEROLE NOREPLICATION;
            string cmd = $"{create} ROLE \"{userInfo.UserName.Replace("\"", "\"\"")}\" LOGIN {parameters};";
            DbHelper.DefaultHelper.ExecuteNonQuery(_db.ConnectionString, CommandType.Text, cmd);

            // Non-superusers get read access after every CREATE or ALTER, and superusers are
            // skipped.
            if (!userInfo.IsSuperuser)
            {
                _db.GiveRoleReadAccess(userInfo.UserName);
            }
        }

        if (createAccess)
        {
            var hbaManager = HbaConfigurationManager.CreateManager(_postgreSqlVersion);
            var accessMethod = GetAccessMethod(userInfo.AuthenticationMethod);
            var loopbackAccessMethod = GetAccessMethod(userInfo.LoopbackAuthenticationMethod);
            // The entry goes into the data directory of this store's cluster, regardless of
            // userInfo.ForMain.
            string dataDirectory = PgSqlSettings.Current.GetDataDirectory(_db.IsMain);
            hbaManager.SetUserAccess(dataDirectory, userInfo.UserName, userInfo.IsReplicationUser, accessMethod, loopbackAccessMethod);
        }
    }


    public void CreateUser(ManagedUserInfo userInfo)
    {
        var pgUserInfo = ToPostgreSqlUserInfo(userInfo, _db.IsMain);
        CreateUser(pgUserInfo);
    }

    internal static PostgreSqlUserInfo ToPostgreSqlUserInfo(ManagedUserInfo managedUserInfo, bool forMain)
    {
        // Windows-authorized users get SSPI for both loopback and remote access, and all others
        // get MD5. Replication is granted only to a database administrator whose lowercased name
        // equals the lowercased OS user running this process. Example: process user PgSvc and
        // database admin pgsvc gives a replication superuser.
        bool useMsInSspi = managedUserInfo.IsAuthorized(ManagedUserInfo.PlatformCategory.Windows);
        string authenticationMethod = useMsInSspi ? "SSPI" : "MD5";
        var pgUserInfo = new PostgreSqlUserInfo
        {
            UserName = managedUserInfo.UserName.ToLower(),
            ForMain = forMain,
            IsSuperuser = managedUserInfo.IsAdministrator(ManagedUserInfo.PlatformCategory.Database),
            LoopbackAuthenticationMethod = authenticationMethod,
            AuthenticationMethod = authenticationMethod,
        };
        pgUserInfo.IsReplicationUser = pgUserInfo.IsSuperuser && pgUserInfo.UserName == Environment.UserName.ToLower();
        return pgUserInfo;
    }

    public void EnsureUserExistsInHbaConfig(ManagedUserInfo userInfo, bool forMain)
    {
        var pgUserInfo = ToPostgreSqlUserInfo(userInfo, forMain);
        EnsureUserExistsInHbaConfig(pgUserInfo);
    }

    public void EnsureUserExistsInHbaConfig(PostgreSqlUserInfo userInfo)
    {
        var hbaManager = HbaConfigurationManager.CreateManager(_postgreSqlVersion);

        // There is no need to update the access file if it is already listed in it.
        // Changing the authentication method after creating the user is not a supported operation.
        if (hbaManager.IsUserListedInAccessFile(userInfo.ForMain, userInfo.UserName))
        {
            return;
        }

        var accessMethod = GetAccessMethod(userInfo.AuthenticationMethod);
        var loopbackAccessMethod = GetAccessMethod(userInfo.LoopbackAuthenticationMethod);
        // Unlike CreateUser, the cluster comes from userInfo.ForMain, so the ManagedUserInfo
        // overload can target either cluster.
        string dataDirectory = PgSqlSettings.Current.GetDataDirectory(userInfo.ForMain);
        hbaManager.SetUserAccess(dataDirectory, userInfo.UserName, userInfo.IsReplicationUser, accessMethod, loopbackAccessMethod);
    }

    /// <summary>
    /// Accepts md5 or sspi in any letter case. Any other string throws NotSupportedException with
    /// the value in its data, and null throws NullReferenceException from the Equals call.
    /// </summary>
    private static PgAuthenticationMethod GetAccessMethod(string authenticationMethod)
    {
        if (authenticationMethod.Equals("md5", StringComparison.OrdinalIgnoreCase))
        {
            return PgAuthenticationMethod.Md5;
        }

        if (authenticationMethod.Equals("sspi", StringComparison.OrdinalIgnoreCase))
        {
            return PgAuthenticationMethod.Sspi;
        }

        var ex = new NotSupportedException("The authentication method specified is not supported.")
        {
            Data = { ["Authentication Method"] = authenticationMethod }
        };
        throw ex;
    }

    internal static string GetPostgreSqlDllUserAttributes(PostgreSqlUserInfo userInfo)
    {
        // Builds the attributes with a leading space. IsSuperuser switches SUPERUSER, CREATEDB and
        // CREATEROLE together, IsReplicationUser switches REPLICATION, and each false flag gets a
        // NO prefix. INHERIT is always present.
        var sb = new System.Text.StringBuilder();
        sb.Append(" ");
        sb.Append(userInfo.IsSuperuser ? "" : "NO");
        sb.Append("SUPERUSER INHERIT ");
        sb.Append(userInfo.IsSuperuser ? "" : "NO");
        sb.Append("CREATEDB ");
        sb.Append(userInfo.IsSuperuser ? "" : "NO");
        sb.Append("CREATEROLE ");
        sb.Append(userInfo.IsReplicationUser ? "" : "NO");
        sb.Append("REPLICATION");
        return sb.ToString();
    }
}
