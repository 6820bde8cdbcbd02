using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Meltavex.Data;
using Meltavex.Data.Npgsql;
using Meltavex.Security;
using Meltavex.Security.Data.Internal;
using Novell.Directory.Ldap;
using Npgsql;

namespace Meltavex.Tests.Ldap
{
    /// <summary>
    /// The slapd that .ci/env.sh starts (127.0.0.1:$MELTAVEX_LDAP_PORT), loaded afresh from directory.ldif for each test, and
    /// database "meltavex" through the code's own DbHelper.DefaultConnectionStringSource. Directories, roles, medical groups and
    /// users made here carry the test's tag (users: the directory's "ldap." names) and are removed afterwards.
    /// </summary>
    public abstract class LdapTest : IDisposable
    {
        protected const string Suffix = "dc=meltavex,dc=test";
        protected const string AdminDN = "cn=admin," + Suffix;
        protected static readonly string AdminPassword = Environment.GetEnvironmentVariable("MELTAVEX_LDAP_PASSWORD") ?? "meltavex";
        protected static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("MELTAVEX_LDAP_PORT") ?? "3890");
        protected readonly string Tag = "ldaptest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        protected readonly ILdapAdministrationInternal Ldap = LdapAdministrationProvider.Current;
        private readonly bool _addedEncryptionKey;
        private bool _attached;

        protected LdapTest()
        {
            InternalSecurityContext.SecurityConnectionString = null;
            DbHelper.DefaultConnectionStringSource = new NpgsqlFixedConnectionStringSource("127.0.0.1", (ushort)5432, "Username=postgres;Password="
                + (Environment.GetEnvironmentVariable("MELTAVEX_PG_PASSWORD") ?? "meltavex") + ";Database=" + (Environment.GetEnvironmentVariable("MELTAVEX_DB") ?? "meltavex"));
            CleanDatabase();
            // Directory passwords are stored encrypted with the security settings' EncryptionKey (a site's own value).
            _addedEncryptionKey = Scalar("INSERT INTO shared.settings (name, value, created_on_date, last_update_date) SELECT 'EncryptionKey', @v, now(), now() "
                + "WHERE NOT EXISTS (SELECT 1 FROM shared.settings WHERE name = 'EncryptionKey') RETURNING 1", ("v", Tag)) == 1;
            LoadDirectory();
        }

        /// <summary>The test directory as an administrator fills it in (ID 0: not saved yet).</summary>
        protected LdapDirectoryInfo NewDirectory() => new LdapDirectoryInfo
        {
            ServerAddress = "127.0.0.1", ServerPort = Port.ToString(), UserDN = AdminDN, BaseSearchDN = "DC=meltavex,DC=test",
            UserBaseSearchDN = "ou=people," + Suffix, DisplayName = Tag, AuthenticationType = 1, GroupObjectClasses = "groupOfNames",
            GroupUidAttribute = "entryUUID", GroupScope = "Subtree", UserAccountNameAttribute = "uid", UserNameAttribute = "cn",
            UserGroupMembershipAttribute = "memberOf", UserEmailAttribute = "mail", UserBusinessphoneAttribute = "telephoneNumber", UserScope = "Subtree"
        };

        /// <summary>Saves the test directory with its bind password, as the administration screens do.</summary>
        protected LdapDirectoryInfo SaveDirectory(LdapDirectoryInfo directory = null)
        {
            directory = directory ?? NewDirectory();
            directory.ID = Ldap.SaveLdapDirectory(directory);
            Ldap.SetLdapDirectoryPassword(new LdapDirectoryPassword { ID = directory.ID, EncryptedPassword = AdminPassword });
            return directory;
        }

        /// <summary>
        /// The service's own session, as the host's self-login (AuthenticateService, Windows only) makes it: a system session made
        /// through the data layer, its key put where the server reads the caller's key. Background jobs run under it.
        /// </summary>
        protected void AttachSystemSession()
        {
            using var db = new InternalSecurityContext();
            int id = db.UsersInsertOrUpdateAsync(0, Tag + "svc", false, "Service", "Account", null, null, null, true, null, false).GetAwaiter().GetResult();
            db.ProductsAddUserAsync(id, ProductDataProvider.ProductID).GetAwaiter().GetResult();
            var session = db.UsersAuthenticateWindowsAsync(id, ProductDataProvider.ProductID, null, null, "127.0.0.1", DateTime.UtcNow.AddMinutes(5), true)
                .GetAwaiter().GetResult().Single();
            Remote.Client.RemotingHelper.SetContextData(KeyName, new SecurityKey(id, Tag + "svc", session.SessionID, SecurityKey.SessionOptions.IsSystem).ToString());
            _attached = true;
        }

        private static string KeyName => AuthenticationHelper.GetSystemCallContextName(SecuritySettingsProvider.Current.GetAuthenticatingSystemID());

        protected int NewRole(string name) => Scalar("INSERT INTO shared.roles (product_id, role_name) VALUES (@p, @n) RETURNING role_id",
            ("p", ProductDataProvider.ProductID), ("n", Tag + name));

        protected int NewMedicalGroup(string name) => Scalar("INSERT INTO shared.medical_groups (medical_group_name) VALUES (@n) RETURNING medical_group_id",
            ("n", Tag + name));

        protected static int Scalar(string sql, params (string, object)[] parameters)
        {
            using var conn = new NpgsqlConnection(DbHelper.DefaultConnectionStringSource.GetConnectionString(false));
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        /// <summary>Runs <paramref name="change"/> on the directory as its administrator.</summary>
        protected static void ChangeDirectory(Action<LdapConnection> change)
        {
            var connection = new LdapConnection();
            connection.Connect("127.0.0.1", Port);
            try
            {
                connection.Bind(3, AdminDN, AdminPassword);
                change(connection);
            }
            finally
            {
                // Unbound rather than disconnected: Novell's Disconnect aborts its reader thread, which at times brings Mono down.
                connection.SendRequest(new LdapUnbindRequest(null), null, null);
                for (int i = 0; i < 400 && connection.Connected; i++)
                    System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>Empties the directory and adds the entries of directory.ldif.</summary>
        private static void LoadDirectory() => ChangeDirectory(connection =>
        {
            try
            {
                var results = connection.Search(Suffix, LdapConnection.SCOPE_SUB, "(objectClass=*)", new[] { "1.1" }, false);
                var dns = new List<string>();
                while (results.hasMore())
                    dns.Add(results.next().DN);
                foreach (var dn in dns.OrderByDescending(d => d.Length))
                    connection.Delete(dn);
            }
            catch (LdapException ex) when (ex.ResultCode == LdapException.NO_SUCH_OBJECT)
            {
            }
            var text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ldap", "directory.ldif"));
            foreach (var block in text.Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var lines = block.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(new[] { ": " }, 2, StringSplitOptions.None)).ToList();
                if (lines.Count == 0)
                    continue;
                var attributes = new LdapAttributeSet();
                foreach (var group in lines.Skip(1).GroupBy(l => l[0]))
                    attributes.Add(new LdapAttribute(group.Key, group.Select(l => l[1]).ToArray()));
                connection.Add(new LdapEntry(lines[0][1], attributes));
            }
        });

        private void CleanDatabase()
        {
            using var conn = new NpgsqlConnection(DbHelper.DefaultConnectionStringSource.GetConnectionString(false));
            conn.Open();
            using var cmd = new NpgsqlCommand(@"
                DELETE FROM shared.ldap_directories WHERE display_name::text LIKE 'ldaptest%';
                DELETE FROM shared.people_users WHERE user_name::text LIKE 'ldap.%' OR user_name::text LIKE 'ldaptest%';
                DELETE FROM shared.roles WHERE role_name::text LIKE 'ldaptest%';
                DELETE FROM shared.medical_groups WHERE medical_group_name::text LIKE 'ldaptest%';", conn);
            cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            if (_attached)
                Remote.Client.RemotingHelper.SetContextData(KeyName, null);
            CleanDatabase();
            if (_addedEncryptionKey)
                Scalar("DELETE FROM shared.settings WHERE name = 'EncryptionKey' AND value = @v", ("v", Tag));
        }
    }
}
