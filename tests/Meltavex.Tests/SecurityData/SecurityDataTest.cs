using System;
using System.Linq;
using System.Text;
using Meltavex.Data;
using Meltavex.Data.Npgsql;
using Meltavex.Security;
using Meltavex.Security.Data.Internal;
using Npgsql;

namespace Meltavex.Tests.SecurityData
{
    /// <summary>
    /// Opens InternalSecurityContext as the providers do (no arguments), so the connection comes from the code's own
    /// DbHelper.DefaultConnectionStringSource; database "meltavex" carries the schema .ci/env.sh applied. Each test works in
    /// a product of its own and removes what it made.
    /// </summary>
    public abstract class SecurityDataTest : IDisposable
    {
        protected static readonly string Password = Environment.GetEnvironmentVariable("MELTAVEX_PG_PASSWORD") ?? "meltavex";
        protected readonly string Tag = "sd" + Guid.NewGuid().ToString("N").Substring(0, 12);
        protected readonly int ProductId;

        protected SecurityDataTest()
        {
            InternalSecurityContext.SecurityConnectionString = null;
            DbHelper.DefaultConnectionStringSource = new NpgsqlFixedConnectionStringSource("127.0.0.1", "postgres", Password);
            using var db = new InternalSecurityContext();
            ProductId = db.ProductsInsertOrUpdateAsync(0, Tag, null).GetAwaiter().GetResult();
        }

        /// <summary>A user of the test's product (enabled membership) with a hashed (format 1) password, as UpdatePassword stores it.</summary>
        protected int NewUser(string suffix, string password = "Pa55word!")
        {
            using var db = new InternalSecurityContext();
            int id = db.UsersInsertOrUpdateAsync(0, Tag + suffix, false, "First" + suffix, "Last", null, null, null, false, null, false).GetAwaiter().GetResult();
            db.ProductsAddUserAsync(id, ProductId).GetAwaiter().GetResult();
            db.UsersChangePasswordAsync(id, new EncodingHelper(null).EncodeData(password, 1, null), null, 1, false).GetAwaiter().GetResult();
            return id;
        }

        /// <summary>The password steps of AuthenticationProvider.AuthenticateAsync: the stored format and salt encode the evidence.</summary>
        protected UserSessionData LogIn(string userName, string password)
        {
            using var db = new InternalSecurityContext();
            var auth = db.UsersSelectForAuthenticationAsync(userName).GetAwaiter().GetResult().SingleOrDefault();
            var salt = auth.PasswordSalt == null ? null : Meltavex.Utilities.Encryption.StringToByte(auth.PasswordSalt);
            var message = new EncodingHelper(SecuritySettingsProvider.Current).EncodeData(Encoding.Unicode.GetBytes(password), (int)auth.PasswordFormat, salt);
            return db.UsersAuthenticateCustomAsync(auth.UserID, ProductId, message, "127.0.0.1", DateTime.UtcNow.AddMinutes(2))
                .GetAwaiter().GetResult().SingleOrDefault();
        }

        /// <summary>Runs <paramref name="body"/> with the given site security settings (shared.settings), then puts the earlier ones back.</summary>
        internal static void WithSecuritySettings(Action body, params (string Name, string Value)[] settings)
        {
            var earlier = settings.Select(s => (s.Name, Exists: (long)Sql("SELECT count(*) FROM shared.settings WHERE name = @n", ("n", s.Name)) > 0,
                Value: Sql("SELECT value::text FROM shared.settings WHERE name = @n", ("n", s.Name)))).ToList();
            try
            {
                foreach (var s in settings)
                    Sql("SELECT shared.settings_set_value_by_name(@n::citext, @v::citext)", ("n", s.Name), ("v", s.Value));
                body();
            }
            finally
            {
                foreach (var e in earlier)
                    Sql(e.Exists ? "SELECT shared.settings_set_value_by_name(@n::citext, @v::citext)" : "DELETE FROM shared.settings WHERE name = @n",
                        ("n", e.Name), ("v", e.Value ?? DBNull.Value));
            }
        }

        internal static object Sql(string text, params (string Name, object Value)[] parameters)
        {
            using var conn = new NpgsqlConnection(DbHelper.DefaultConnectionStringSource.GetConnectionString(false));
            conn.Open();
            using var cmd = new NpgsqlCommand(text, conn);
            foreach (var p in parameters)
                cmd.Parameters.AddWithValue(p.Name, p.Value);
            return cmd.ExecuteScalar();
        }

        public void Dispose()
        {
            Sql(@"
                DELETE FROM shared.active_sessions WHERE product_id = @p;
                DELETE FROM shared.limited_use_tokens WHERE product_id = @p;
                DELETE FROM shared.profiles WHERE product_id = @p;
                DELETE FROM shared.profile_defaults WHERE product_id = @p;
                DELETE FROM shared.user_facilities WHERE facility_id IN (SELECT facility_id FROM shared.facilities WHERE name::text LIKE @t || '%');
                DELETE FROM shared.medical_groups WHERE medical_group_name::text LIKE @t || '%';
                DELETE FROM shared.facilities WHERE name::text LIKE @t || '%';
                DELETE FROM shared.patient_groups WHERE name::text LIKE @t || '%';
                DELETE FROM shared.people_users WHERE user_name::text LIKE @t || '%';
                DELETE FROM shared.products WHERE product_id = @p;", ("p", ProductId), ("t", Tag));
        }
    }
}
