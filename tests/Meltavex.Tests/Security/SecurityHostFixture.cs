using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Meltavex.Data;
using Meltavex.Data.Npgsql;
using Meltavex.Examples;
using Meltavex.Remote.Client;
using Meltavex.Remote.Client.Wcf;
using Meltavex.Security;
using Meltavex.Security.Data.Internal;
using Npgsql;
using Xunit;

namespace Meltavex.Tests.Security
{
    /// <summary>
    /// The example host (examples/SecurityHost) started in the test process on a free port, with the role permission sets
    /// handed in through the RolePermissionsProvider(IPermissionSetLoader) seam; clients reach it with UseWcf. Roles and users
    /// are made in the product the services serve (ProductDataProvider.ProductID), named with the fixture's tag, and removed at the end.
    /// </summary>
    public sealed class SecurityHostFixture : IDisposable, IPermissionSetLoader
    {
        public static readonly string Password = Environment.GetEnvironmentVariable("MELTAVEX_PG_PASSWORD") ?? "meltavex";
        public readonly string Tag = "ss" + Guid.NewGuid().ToString("N").Substring(0, 10);
        public readonly int Port;
        public readonly int ProductId;
        public readonly int AdminRole, ClerkRole;
        public readonly Guid SystemId;

        public SecurityHostFixture()
        {
            InternalSecurityContext.SecurityConnectionString = null;
            DbHelper.DefaultConnectionStringSource = new NpgsqlFixedConnectionStringSource("127.0.0.1", "postgres", Password);
            ProductId = ProductDataProvider.ProductID;
            using (var db = new InternalSecurityContext())
            {
                AdminRole = db.RolesInsertOrUpdateAsync(0, ProductId, Tag + "Admin", null).GetAwaiter().GetResult();
                ClerkRole = db.RolesInsertOrUpdateAsync(0, ProductId, Tag + "Clerk", null).GetAwaiter().GetResult();
            }
            UseLoader();
            SystemId = SecuritySettingsProvider.Current.GetAuthenticatingSystemID();

            Port = FreePort();
            SecurityHost.Start(Port);
            RemotingHelper.Current.UseWcf();
        }

        // Apart, so that RolePermissionsProvider's type initializer (its file-loading default) runs after the connection is set.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void UseLoader() => (_previousRoles, RolePermissionsProvider.Current) = (RolePermissionsProvider.Current, new RolePermissionsProvider(this));

        IRolePermissions _previousRoles;

        /// <summary>
        /// The loader seam: Admin holds the user, group, site and emergency-access permissions; Clerk and Default hold none; other
        /// roles of the product have no file (their load fails and is logged, as without the signed files).
        /// </summary>
        PermissionSet IPermissionSetLoader.LoadPermissionSet(string name)
        {
            var set = new PermissionSet { Name = name };
            if (name == Tag + "Admin")
                foreach (var p in new[] { Permission.SaveUsers, Permission.AccessUserAccounts, Permission.AccessRoles, Permission.EditMedicalGroups, Permission.EditDepartments, Permission.EditSite, Permission.EmergencyAccess, Permission.ManageUsers, Permission.ManageRoles })
                    set.Add<Permission>(p.ToString());
            else if (name != Tag + "Clerk" && name != "Default")
                throw new System.IO.FileNotFoundException(name);
            return set;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public T Service<T>(ServiceNames name) where T : class => RemotingHelper.GetRemoteObject<T>(name.ToString(), "127.0.0.1", Port);

        /// <summary>A user of the product (password hashed, format 1) in the given roles.</summary>
        public int NewUser(string suffix, params int[] roles)
        {
            using var db = new InternalSecurityContext();
            int id = db.UsersInsertOrUpdateAsync(0, Tag + suffix, false, "First" + suffix, "Last", null, null, null, false, null, false).GetAwaiter().GetResult();
            db.ProductsAddUserAsync(id, ProductId).GetAwaiter().GetResult();
            db.UsersChangePasswordAsync(id, new EncodingHelper(null).EncodeData("Pa55word!", 1, null), null, 1, false).GetAwaiter().GetResult();
            foreach (int role in roles)
                db.RolesAddUserAsync(id, role).GetAwaiter().GetResult();
            return id;
        }

        /// <summary>
        /// Begins behind the licence check: the session the password login's data-layer step creates, and the key
        /// CompleteAuthenticationAsync would hand out for it, attached to the client with AuthenticationHelper.
        /// </summary>
        public SecurityKey LogIn(string suffix, int minutes = 5)
        {
            using var db = new InternalSecurityContext();
            var auth = db.UsersSelectForAuthenticationAsync(Tag + suffix).GetAwaiter().GetResult().Single();
            var message = new EncodingHelper(SecuritySettingsProvider.Current).EncodeData(Encoding.Unicode.GetBytes("Pa55word!"), 1, null);
            var session = db.UsersAuthenticateCustomAsync(auth.UserID, ProductId, message, "127.0.0.1", DateTime.UtcNow.AddMinutes(minutes))
                .GetAwaiter().GetResult().Single();
            var key = new SecurityKey(session.UserID, session.UserName, session.SessionID, SecurityKey.SessionOptions.None);
            AuthenticationHelper.Attach(SystemId, key.ToString());
            return key;
        }

        /// <summary>Runs <paramref name="body"/> with the given site security settings (shared.settings), then puts the earlier ones back.</summary>
        public void WithSettings(Action body, params (string Name, string Value)[] settings) => SecurityData.SecurityDataTest.WithSecuritySettings(body, settings);

        public static object Sql(string text, params (string Name, object Value)[] parameters) => SecurityData.SecurityDataTest.Sql(text, parameters);

        public void Dispose()
        {
            AuthenticationHelper.ClearSecurityKey(SystemId);
            RolePermissionsProvider.Current = _previousRoles;
            RemotingHelper.Current.Close();
            Meltavex.Remoting.Server.Wcf.RemotingServer.StopHost();
            Sql(@"
                DELETE FROM shared.active_sessions WHERE user_id IN (SELECT user_id FROM shared.people_users WHERE user_name::text LIKE @t || '%');
                DELETE FROM shared.revoked_permissions WHERE role_id IN (@a, @c);
                DELETE FROM shared.user_facilities WHERE facility_id IN (SELECT facility_id FROM shared.facilities WHERE name::text LIKE @t || '%');
                DELETE FROM shared.departments WHERE department_name::text LIKE @t || '%';
                DELETE FROM shared.medical_groups WHERE medical_group_name::text LIKE @t || '%';
                DELETE FROM shared.facilities WHERE name::text LIKE @t || '%';
                DELETE FROM shared.patient_groups WHERE name::text LIKE @t || '%';
                DELETE FROM shared.people_users WHERE user_name::text LIKE @t || '%';
                DELETE FROM shared.roles WHERE role_id IN (@a, @c);", ("t", Tag), ("a", AdminRole), ("c", ClerkRole));
        }
    }

    [CollectionDefinition("Security")]
    public class SecurityCollection : ICollectionFixture<SecurityHostFixture> { }
}
