/*
 * Calls PostgreSQL stored procedures in the shared schema over the Entity Framework Core context's
 * own Npgsql connection, to authenticate a Windows-style login, change a password, delete a user,
 * expire old passwords and insert or update a user. Each method that talks to the database opens
 * the borrowed connection only if it is closed, and closes it afterwards only in that case. It
 * builds typed input parameters that turn null arguments into SQL NULL, runs the procedure, and
 * then either maps each row to UserSessionData or reads an integer return value. Overloads without
 * a token build a CancellationTokenSource from GetCommandTimeout and forward to the overload that
 * takes one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Npgsql;

namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Runs shared.users_select_authenticate_windows with seven inputs and turns each returned
        /// row into a UserSessionData. All rows are read before the method returns. This method has
        /// no overload without a token, so the caller always supplies the cancellation token.
        /// </summary>
        public async Task<IQueryable<UserSessionData>> UsersAuthenticateWindowsAsync(int? prmUserId, int? prmProductId, string prmSid, string prmDomain, string prmIpAddress, DateTime? prmExpiration, bool? prmIsSystem, CancellationToken cancellationToken)
        {
            // Rows are buffered here so the reader and the connection can be released before the
            // result is handed back.
            var results = new List<UserSessionData>();

            // GetDbConnection hands back the context's own connection rather than a new one, so
            // its open state and any transaction on it belong to the context.
            var dbConnection = this.Database.GetDbConnection();

            // The pattern check rejects other providers and also gives a typed variable. Because
            // of that typed variable, CreateCommand yields Npgsql commands and parameters, and
            // NpgsqlDbType can be set further down.
            if (dbConnection is not NpgsqlConnection connection)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            // needClose records whether this method opened the connection. A connection that was
            // already open, for example by the caller, is left open when the method ends.
            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                // Disposing the command in a using block releases it even when executing the
                // command or reading a row throws.
                using (var cmd = connection.CreateCommand())
                {
                    // With StoredProcedure, Npgsql builds the call from CommandText and the
                    // parameter names, so each ParameterName must match the procedure's own
                    // argument name.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.users_select_authenticate_windows";

                    // Every input follows the same shape: a present value is sent as is, while a
                    // null argument becomes DBNull.Value, which ADO.NET uses for SQL NULL. For
                    // example, prmUserId = null sends prm_user_id as NULL, and prmUserId = 7 sends
                    // 7.
                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_user_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmUserId.HasValue)
                    {
                        p.Value = prmUserId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p);
                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_product_id";
                    r.Direction = ParameterDirection.Input;
                    r.DbType = DbType.Int32;
                    if (prmProductId.HasValue)
                    {
                        r.Value = prmProductId.Value;
                    }
                    else
                    {
                        r.Size = -1;
                        r.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(r);
                    var s = cmd.CreateParameter();
                    s.ParameterName = "prm_sid";
                    s.Direction = ParameterDirection.Input;
                    s.DbType = DbType.String;
                    // NpgsqlDbType is set after DbType and overrides it, so the SID travels as
                    // citext, whose comparisons in PostgreSQL are case-insensitive.
                    s.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmSid != null)
                    {
                        s.Value = prmSid;
                    }
                    else
                    {
                        s.Size = -1;
                        s.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(s);
                    var u = cmd.CreateParameter();
                    u.ParameterName = "prm_domain";
                    u.Direction = ParameterDirection.Input;
                    u.DbType = DbType.String;
                    u.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmDomain != null)
                    {
                        u.Value = prmDomain;
                    }
                    else
                    {
                        u.Size = -1;
                        u.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(u);
                    var x = cmd.CreateParameter();
                    x.ParameterName = "prm_ip_address";
                    x.Direction = ParameterDirection.Input;
                    x.DbType = DbType.String;
                    x.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmIpAddress != null)
                    {
                        x.Value = prmIpAddress;
                    }
                    else
                    {
                        x.Size = -1;
                        x.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(x);
                    var w = cmd.CreateParameter();
                    w.ParameterName = "prm_expiration";
                    w.Direction = ParameterDirection.Input;
                    // The DateTime is passed through unchanged; its Kind is not converted here.
                    w.DbType = DbType.DateTime;
                    if (prmExpiration.HasValue)
                    {
                        w.Value = prmExpiration.Value;
                    }
                    else
                    {
                        w.Size = -1;
                        w.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(w);
                    var v = cmd.CreateParameter();
                    v.ParameterName = "prm_is_system";
                    v.Direction = ParameterDirection.Input;
                    v.DbType = DbType.Boolean;
                    if (prmIsSystem.HasValue)
                    {
                        v.Value = prmIsSystem.Value;
                    }
                    else
                    {
                        v.Size = -1;
                        v.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(v);

                    // Prepare runs only after every parameter has been added, because the prepared
                    // statement depends on the full parameter list and its types.
                    cmd.Prepare();
                    // The reader is disposed at the end of this block, before the finally block
                    // may close the connection.
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var item = new UserSessionData();
                            // Columns are looked up by name, so the column order from the
                            // procedure does not matter but the names must match. The direct casts
                            // need user_id, session_id, expiration, non_human_account, product_id,
                            // is_system and is_limited_use to be non-NULL and of exactly the cast
                            // type; otherwise an InvalidCastException is thrown mid-read.
                            item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                            // user_name is the only column checked with IsDBNull before it is
                            // fetched; the other nullable columns are fetched once and then tested
                            // against DBNull.
                            item.UserName = reader.IsDBNull(reader.GetOrdinal("user_name")) ? null : (string)reader.GetValue(reader.GetOrdinal("user_name"));
                            item.SessionID = (Guid)reader.GetValue(reader.GetOrdinal("session_id"));
                            item.ExpirationUtc = (DateTime)reader.GetValue(reader.GetOrdinal("expiration"));
                            var lastPasswordChangedDateTemp = reader.GetValue(reader.GetOrdinal("last_password_changed_date"));
                            item.LastPasswordChangedDate = lastPasswordChangedDateTemp is DBNull ? null : (DateTime?)lastPasswordChangedDateTemp;
                            item.NonHumanAccount = (bool)reader.GetValue(reader.GetOrdinal("non_human_account"));
                            item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                            item.IsSystem = (bool)reader.GetValue(reader.GetOrdinal("is_system"));
                            item.IsLimitedUse = (bool)reader.GetValue(reader.GetOrdinal("is_limited_use"));
                            var sessionScopeTmp = reader.GetValue(reader.GetOrdinal("session_scope"));
                            item.SessionScope = sessionScopeTmp is DBNull ? null : (string)sessionScopeTmp;
                            var limitedUseId = reader.GetValue(reader.GetOrdinal("limited_use_id"));
                            // Unboxing to long? succeeds only when the column holds a 64-bit
                            // integer, so limited_use_id must be a bigint. NULL maps to a null
                            // LimitedUseID.
                            item.LimitedUseID = limitedUseId is DBNull ? default(long?) : (long?)limitedUseId;
                            results.Add(item);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the command or the reading fails, so a connection opened by this
                // method is never left open.
                if (needClose)
                {
                    connection.Close();
                }
            }

            // The returned IQueryable wraps the in-memory list, so any further LINQ operators run
            // in memory and are not turned into SQL. An empty result set gives an empty queryable.
            return results.AsQueryable();
        }

        /// <summary>
        /// Builds a token that cancels once the span from GetCommandTimeout has elapsed. The call
        /// is awaited inside the using block so the source is not disposed while the operation is
        /// still running.
        /// </summary>
        public async Task<int> UsersChangePasswordAsync(int? prmUserId, string prmNewPassword, string prmPasswordSalt, int? prmPasswordFormat, bool? prmPasswordRequiresChange)
        {
            var commandTimeoutSpan = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeoutSpan))
            {
                return await UsersChangePasswordAsync(prmUserId, prmNewPassword, prmPasswordSalt, prmPasswordFormat, prmPasswordRequiresChange, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Runs shared.user_change_password with five inputs and returns the procedure's integer
        /// return value, or 0 when that value is NULL.
        /// </summary>
        public async Task<int> UsersChangePasswordAsync(int? prmUserId, string prmNewPassword, string prmPasswordSalt, int? prmPasswordFormat, bool? prmPasswordRequiresChange, CancellationToken cancellationToken)
        {
            // Stays 0 unless the return value parameter comes back with a non-NULL value.
            int result = 0;

            var dbConnection = this.Database.GetDbConnection();

            if (dbConnection is not NpgsqlConnection connection)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.user_change_password";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_user_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmUserId.HasValue)
                    {
                        p.Value = prmUserId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p);
                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_new_password";
                    r.Direction = ParameterDirection.Input;
                    r.DbType = DbType.String;
                    // The new password and the salt are both sent as citext, in the same way as
                    // the string inputs of the authenticate call.
                    r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmNewPassword != null)
                    {
                        r.Value = prmNewPassword;
                    }
                    else
                    {
                        r.Size = -1;
                        r.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(r);
                    var s = cmd.CreateParameter();
                    s.ParameterName = "prm_password_salt";
                    s.Direction = ParameterDirection.Input;
                    s.DbType = DbType.String;
                    s.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmPasswordSalt != null)
                    {
                        s.Value = prmPasswordSalt;
                    }
                    else
                    {
                        s.Size = -1;
                        s.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(s);
                    var u = cmd.CreateParameter();
                    u.ParameterName = "prm_password_format";
                    u.Direction = ParameterDirection.Input;
                    u.DbType = DbType.Int32;
                    if (prmPasswordFormat.HasValue)
                    {
                        u.Value = prmPasswordFormat.Value;
                    }
                    else
                    {
                        u.Size = -1;
                        u.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(u);
                    var x = cmd.CreateParameter();
                    x.ParameterName = "prm_password_requires_change";
                    x.Direction = ParameterDirection.Input;
                    x.DbType = DbType.Boolean;
                    if (prmPasswordRequiresChange.HasValue)
                    {
                        x.Value = prmPasswordRequiresChange.Value;
                    }
                    else
                    {
                        x.Size = -1;
                        x.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(x);
                    // The return value parameter has no name and takes its direction from
                    // ReturnValueParameterDirection. It is added after all the inputs.
                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // The return value is read only after ExecuteNonQueryAsync has completed.
                    // DBNull leaves result at 0, and the cast works only if the boxed value is an
                    // Int32.
                    if (!(returnValueParameter.Value is DBNull))
                    {
                        result = (int)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Same timeout wrapper as for the password change: the token cancels after the configured
        /// command timeout, and the call is awaited inside the using block.
        /// </summary>
        public async Task<int> UsersDeleteAsync(int? prmUserId)
        {
            var commandTimeoutSpan = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeoutSpan))
            {
                return await UsersDeleteAsync(prmUserId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Runs shared.users_delete for one user id and returns the procedure's integer return
        /// value, or 0. A null id is sent as NULL; what that does is up to the procedure.
        /// </summary>
        public async Task<int> UsersDeleteAsync(int? prmUserId, CancellationToken cancellationToken)
        {
            int result = 0;

            var dbConnection = this.Database.GetDbConnection();

            if (dbConnection is not NpgsqlConnection connection)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The connection handling and the return value handling match
                    // UsersChangePasswordAsync; only the procedure name and the single input
                    // differ.
                    cmd.CommandText = "shared.users_delete";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_user_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmUserId.HasValue)
                    {
                        p.Value = prmUserId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p);
                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    if (!(returnValueParameter.Value is DBNull))
                    {
                        result = (int)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the token overload below with a token that cancels after the span from
        /// GetCommandTimeout.
        /// </summary>
        public async Task<int> UsersExpireOldPasswordAsync(DateTime? prmExpiration)
        {
            var commandTimeoutSpan = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeoutSpan))
            {
                return await UsersExpireOldPasswordAsync(prmExpiration, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Runs shared.users_expire_old_passwords with one DateTime argument and returns the
        /// procedure's integer return value, or 0 when it is NULL. A null prmExpiration is sent as
        /// NULL.
        /// </summary>
        public async Task<int> UsersExpireOldPasswordAsync(DateTime? prmExpiration, CancellationToken cancellationToken)
        {
            int result = 0;

            var dbConnection = this.Database.GetDbConnection();

            if (dbConnection is not NpgsqlConnection connection)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.users_expire_old_passwords";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_expiration";
                    p.Direction = ParameterDirection.Input;
                    // The DateTime type matches the prm_expiration input of the authenticate call,
                    // and the value is sent without any time zone conversion.
                    p.DbType = DbType.DateTime;
                    if (prmExpiration.HasValue)
                    {
                        p.Value = prmExpiration.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p);
                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // The procedure is prepared and run the same way as the other calls: with no
                    // result rows, only the return value parameter is read afterwards.
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    if (!(returnValueParameter.Value is DBNull))
                    {
                        result = (int)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a token that cancels after the span from GetCommandTimeout and forwards all
        /// eleven arguments unchanged, in the same order, to the overload that takes a
        /// CancellationToken.
        /// </summary>
        public async Task<int> UsersInsertOrUpdateAsync(int? prmUserId, string prmUserName, bool? prmAnonymous, string prmFirstName, string prmLastName, string prmHomePhone, string prmWorkPhone, string prmDomain, bool? prmUseAdAuthentication, string prmEmail, bool? prmIsLdapUser)
        {
            var commandTimeoutSpan = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeoutSpan))
            {
                // Awaiting inside the using block keeps the token source alive until the forwarded
                // call finishes, and the source is disposed right after.
                return await UsersInsertOrUpdateAsync(prmUserId, prmUserName, prmAnonymous, prmFirstName, prmLastName, prmHomePhone, prmWorkPhone, prmDomain, prmUseAdAuthentication, prmEmail, prmIsLdapUser, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }
    }
}
