/*
 * Authenticates users by calling PostgreSQL stored procedures with a limited-use parameter, with a
 * limited-use parameter or key plus a user response, or with a ticket, and turns each returned row
 * into a UserSessionData. Each token-taking method borrows the context's own connection and opens
 * it only when it is closed. It binds every nullable argument as SQL NULL when it is absent, then
 * prepares and runs the command and buffers all rows into a list. That list comes back as an
 * in-memory IQueryable, and the connection is closed afterwards only if this method opened it.
 * Overloads without a CancellationToken build one that fires after GetCommandTimeout's interval
 * and forward to the token-taking overload of the same name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using System.Threading;


namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Runs shared.users_select_authenticate_limited_use with four inputs and returns one
        /// UserSessionData per row. An empty result set gives an empty queryable, not null. No
        /// timeout is applied here beyond what the caller's token imposes.
        /// </summary>
        public async Task<IQueryable<UserSessionData>> UsersAuthenticateLimitedUseAsync(
            System.Nullable<System.Guid> prmParameterUid,
            System.Nullable<int> prmProductId,
            string prmIpAddress,
            System.Nullable<System.DateTime> prmExpirationUtc,
            CancellationToken cancellationToken)
        {
            // Rows are fully buffered before returning, because the connection may be closed in
            // the finally block. Further LINQ operators on the result run in memory and never
            // reach the database.
            var results = new List<UserSessionData>();
            // The context's existing connection is reused rather than a new one created, so this
            // call shares the connection, and any open state, with the rest of the context.
            DbConnection conn = this.Database.GetDbConnection();
            // The pattern match is required because later code sets NpgsqlDbType, which exists
            // only on Npgsql parameters. Any other provider throws NotSupportedException before
            // the connection is opened or changed.
            if (conn is not NpgsqlConnection connection)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }
            // needClose records who owns the open state. For example, a closed connection is
            // opened here, so needClose is true and the finally block closes it again. A
            // connection already open when the call starts is left open for its owner.
            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                // OpenAsync is given no cancellation token, so the caller's token only takes
                // effect once the command executes.
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }
            // The try begins after the open succeeds, so the finally block never tries to close a
            // connection that failed to open.
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The parameter names set below must match the procedure's argument names;
                    // renaming either side without the other breaks the call.
                    cmd.CommandText = "shared.users_select_authenticate_limited_use";
                    var p_prm_parameterUid = cmd.CreateParameter();
                    p_prm_parameterUid.ParameterName = "prm_parameter_uid";
                    p_prm_parameterUid.Direction = ParameterDirection.Input;
                    p_prm_parameterUid.DbType = DbType.Guid;
                    // An absent Guid is sent as DBNull.Value, which ADO.NET providers send as SQL
                    // NULL. Size is set to -1 only in that branch.
                    if (prmParameterUid.HasValue)
                    {
                        p_prm_parameterUid.Value = (object)prmParameterUid.Value;
                    }
                    else
                    {
                        p_prm_parameterUid.Size = -1;
                        p_prm_parameterUid.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_parameterUid);

                    var p_prm_productId = cmd.CreateParameter();
                    p_prm_productId.ParameterName = "prm_product_id";
                    p_prm_productId.Direction = ParameterDirection.Input;
                    // DbType.Int32 sends a 32-bit integer, matching the int? argument.
                    p_prm_productId.DbType = DbType.Int32;
                    if (prmProductId.HasValue)
                    {
                        p_prm_productId.Value = (object)prmProductId.Value;
                    }
                    else
                    {
                        p_prm_productId.Size = -1;
                        p_prm_productId.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_productId);

                    var p_prm_ipAddress = cmd.CreateParameter();
                    p_prm_ipAddress.ParameterName = "prm_ip_address";
                    p_prm_ipAddress.Direction = ParameterDirection.Input;
                    // DbType.String is set first and then overridden by NpgsqlDbType.Citext. The
                    // later assignment decides the type sent, so the value travels as
                    // case-insensitive citext.
                    p_prm_ipAddress.DbType = DbType.String;
                    p_prm_ipAddress.NpgsqlDbType = NpgsqlDbType.Citext;
                    // A null string, not an empty one, is what selects SQL NULL here; an empty
                    // string is sent as a value.
                    if (prmIpAddress != null)
                    {
                        p_prm_ipAddress.Value = (object)prmIpAddress;
                    }
                    else
                    {
                        p_prm_ipAddress.Size = -1;
                        p_prm_ipAddress.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_ipAddress);

                    var p_prm_expirationUtc = cmd.CreateParameter();
                    p_prm_expirationUtc.ParameterName = "prm_expiration_utc";
                    p_prm_expirationUtc.Direction = ParameterDirection.Input;
                    // The value is passed as given, with no Kind conversion. Callers must
                    // therefore supply a value already in UTC for prm_expiration_utc.
                    p_prm_expirationUtc.DbType = DbType.DateTime;
                    if (prmExpirationUtc.HasValue)
                    {
                        p_prm_expirationUtc.Value = (object)prmExpirationUtc.Value;
                    }
                    else
                    {
                        p_prm_expirationUtc.Size = -1;
                        p_prm_expirationUtc.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_expirationUtc);

                    // Prepare runs only after every parameter has been added and typed. Adding a
                    // parameter after this line would not be part of the prepared statement.
                    cmd.Prepare();

                    // The using blocks dispose the reader, then the command, before the finally
                    // block may close the connection.
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Each ReadAsync observes the token. A cancellation mid-read throws out of
                        // the loop, the rows gathered so far are discarded, and the finally block
                        // still runs.
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var item = new UserSessionData();
                            // Required columns are unboxed directly, so a NULL user_id would throw
                            // InvalidCastException. Columns are located by name on every row, and
                            // a renamed or missing column makes GetOrdinal throw.
                            item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                            // user_name is checked with IsDBNull before reading; NULL becomes a C#
                            // null string.
                            item.UserName = reader.IsDBNull(reader.GetOrdinal("user_name"))
                                ? null
                                : (string)reader.GetValue(reader.GetOrdinal("user_name"));
                            item.SessionID = (System.Guid)reader.GetValue(reader.GetOrdinal("session_id"));
                            // The procedure's expiration column fills ExpirationUtc; no time zone
                            // conversion is applied on the way in.
                            item.ExpirationUtc = (System.DateTime)reader.GetValue(reader.GetOrdinal("expiration"));
                            {
                                // Nullable columns are read once into an object and tested against
                                // DBNull. A NULL last_password_changed_date becomes null, while a
                                // timestamp becomes a populated DateTime?.
                                var v_item_LastPasswordChangedDate_RAW = reader.GetValue(reader.GetOrdinal("last_password_changed_date"));
                                item.LastPasswordChangedDate = v_item_LastPasswordChangedDate_RAW is System.DBNull
                                    ? default(System.DateTime?)
                                    : (System.DateTime?)v_item_LastPasswordChangedDate_RAW;
                            }

                            // The four boolean and integer columns on these lines are unboxed
                            // without a NULL check, so each must come back non-null from the
                            // procedure.
                            item.NonHumanAccount = (bool)reader.GetValue(reader.GetOrdinal("non_human_account"));
                            item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                            item.IsSystem = (bool)reader.GetValue(reader.GetOrdinal("is_system"));
                            item.IsLimitedUse = (bool)reader.GetValue(reader.GetOrdinal("is_limited_use"));
                            {
                                // A NULL session_scope becomes null; any other value must be a
                                // string or the cast throws.
                                var v_item_SessionScope_RAW = reader.GetValue(reader.GetOrdinal("session_scope"));
                                item.SessionScope = v_item_SessionScope_RAW is System.DBNull
                                    ? null
                                    : (string)v_item_SessionScope_RAW;
                            }

                            {
                                // The unbox targets Int64, so limited_use_id must arrive as a
                                // bigint. A boxed int would throw InvalidCastException even though
                                // the value would fit.
                                var v_item_LimitedUseID_RAW = reader.GetValue(reader.GetOrdinal("limited_use_id"));
                                item.LimitedUseID = v_item_LimitedUseID_RAW is System.DBNull
                                    ? default(System.Int64?)
                                    : (System.Int64?)v_item_LimitedUseID_RAW;
                            }

                            // One item is added per row, in the order the procedure returns them;
                            // no deduplication or sorting happens here.
                            results.Add(item);
                        }
                    }
                }
            }
            finally
            {
                // Only a connection opened by this call is closed, on success and on any
                // exception.
                if (needClose)
                {
                    connection.Close();
                }
            }
            // AsQueryable wraps the buffered list, so the returned query needs no open connection.
            return results.AsQueryable();
        }

        /// <summary>
        /// The convenience overload builds a token that cancels after the interval from
        /// GetCommandTimeout. Awaiting inside the using keeps the token source alive until the
        /// inner call completes. Returning the task unawaited would dispose the source while the
        /// query might still be running.
        /// </summary>
        public async Task<IQueryable<UserSessionData>> UsersAuthenticateLimitedUseTokenAsync(
            System.Nullable<System.Guid> prmParameterUid,
            string prmKey,
            System.Nullable<int> prmProductId,
            string prmIpAddress,
            System.Nullable<System.DateTime> prmExpirationUtc,
            string prmUserResponse)
        {
            var timeout = GetCommandTimeout();
            using var cts = new CancellationTokenSource(timeout);
            return await UsersAuthenticateLimitedUseTokenAsync(prmParameterUid, prmKey, prmProductId, prmIpAddress, prmExpirationUtc, prmUserResponse, cts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs shared.users_select_authenticate_lut_parameter_uid_or_key with six inputs, using
        /// the same connection handling and row mapping as the limited-use method. Both
        /// prm_parameter_uid and prm_key are always sent, each as NULL when absent.
        /// </summary>
        public async Task<IQueryable<UserSessionData>> UsersAuthenticateLimitedUseTokenAsync(
            System.Nullable<System.Guid> prmParameterUid,
            string prmKey,
            System.Nullable<int> prmProductId,
            string prmIpAddress,
            System.Nullable<System.DateTime> prmExpirationUtc,
            string prmUserResponse,
            CancellationToken cancellationToken)
        {
            var results = new List<UserSessionData>();
            DbConnection conn = this.Database.GetDbConnection();
            // As before, only an Npgsql connection is accepted, because the citext parameters
            // below need NpgsqlDbType.
            if (conn is not NpgsqlConnection connection)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }
            // Same ownership rule: needClose is true only when this call opened the connection.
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
                    // The parameter list must match this procedure's argument names, including
                    // prm_key and prm_user_response, which the other procedures do not take.
                    cmd.CommandText = "shared.users_select_authenticate_lut_parameter_uid_or_key";
                    var p_prm_parameterUid = cmd.CreateParameter();
                    p_prm_parameterUid.ParameterName = "prm_parameter_uid";
                    p_prm_parameterUid.Direction = ParameterDirection.Input;
                    p_prm_parameterUid.DbType = DbType.Guid;
                    if (prmParameterUid.HasValue)
                    {
                        p_prm_parameterUid.Value = (object)prmParameterUid.Value;
                    }
                    else
                    {
                        p_prm_parameterUid.Size = -1;
                        p_prm_parameterUid.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_parameterUid);

                    var p_prm_key = cmd.CreateParameter();
                    p_prm_key.ParameterName = "prm_key";
                    p_prm_key.Direction = ParameterDirection.Input;
                    p_prm_key.DbType = DbType.String;
                    // The key is sent as citext, so the database compares it as case-insensitive
                    // text; a null key becomes SQL NULL.
                    p_prm_key.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmKey != null)
                    {
                        p_prm_key.Value = (object)prmKey;
                    }
                    else
                    {
                        p_prm_key.Size = -1;
                        p_prm_key.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_key);

                    var p_prm_productId = cmd.CreateParameter();
                    p_prm_productId.ParameterName = "prm_product_id";
                    p_prm_productId.Direction = ParameterDirection.Input;
                    p_prm_productId.DbType = DbType.Int32;
                    if (prmProductId.HasValue)
                    {
                        p_prm_productId.Value = (object)prmProductId.Value;
                    }
                    else
                    {
                        p_prm_productId.Size = -1;
                        p_prm_productId.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_productId);

                    var p_prm_ipAddress = cmd.CreateParameter();
                    p_prm_ipAddress.ParameterName = "prm_ip_address";
                    p_prm_ipAddress.Direction = ParameterDirection.Input;
                    p_prm_ipAddress.DbType = DbType.String;
                    p_prm_ipAddress.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmIpAddress != null)
                    {
                        p_prm_ipAddress.Value = (object)prmIpAddress;
                    }
                    else
                    {
                        p_prm_ipAddress.Size = -1;
                        p_prm_ipAddress.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_ipAddress);

                    var p_prm_expirationUtc = cmd.CreateParameter();
                    p_prm_expirationUtc.ParameterName = "prm_expiration_utc";
                    p_prm_expirationUtc.Direction = ParameterDirection.Input;
                    // As in the other methods, the DateTime is sent unchanged and must already be
                    // in UTC.
                    p_prm_expirationUtc.DbType = DbType.DateTime;
                    if (prmExpirationUtc.HasValue)
                    {
                        p_prm_expirationUtc.Value = (object)prmExpirationUtc.Value;
                    }
                    else
                    {
                        p_prm_expirationUtc.Size = -1;
                        p_prm_expirationUtc.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_expirationUtc);

                    var p_prm_userResponse = cmd.CreateParameter();
                    p_prm_userResponse.ParameterName = "prm_user_response";
                    p_prm_userResponse.Direction = ParameterDirection.Input;
                    p_prm_userResponse.DbType = DbType.String;
                    // The user response is also citext; null maps to SQL NULL, while an empty
                    // string is sent as a value.
                    p_prm_userResponse.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmUserResponse != null)
                    {
                        p_prm_userResponse.Value = (object)prmUserResponse;
                    }
                    else
                    {
                        p_prm_userResponse.Size = -1;
                        p_prm_userResponse.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_userResponse);

                    // Preparation covers all six parameters, so all of them are added before this
                    // point.
                    cmd.Prepare();

                    // Disposal order is the same as above: reader, then command, then the optional
                    // close in finally.
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var item = new UserSessionData();
                            // This row mapping repeats the limited-use method column for column. A
                            // change to the result shape must be made in every reader in this
                            // file.
                            item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                            item.UserName = reader.IsDBNull(reader.GetOrdinal("user_name"))
                                ? null
                                : (string)reader.GetValue(reader.GetOrdinal("user_name"));
                            item.SessionID = (System.Guid)reader.GetValue(reader.GetOrdinal("session_id"));
                            item.ExpirationUtc = (System.DateTime)reader.GetValue(reader.GetOrdinal("expiration"));
                            {
                                var v_item_LastPasswordChangedDate_RAW = reader.GetValue(reader.GetOrdinal("last_password_changed_date"));
                                item.LastPasswordChangedDate = v_item_LastPasswordChangedDate_RAW is System.DBNull
                                    ? default(System.DateTime?)
                                    : (System.DateTime?)v_item_LastPasswordChangedDate_RAW;
                            }

                            item.NonHumanAccount = (bool)reader.GetValue(reader.GetOrdinal("non_human_account"));
                            item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                            item.IsSystem = (bool)reader.GetValue(reader.GetOrdinal("is_system"));
                            item.IsLimitedUse = (bool)reader.GetValue(reader.GetOrdinal("is_limited_use"));
                            {
                                var v_item_SessionScope_RAW = reader.GetValue(reader.GetOrdinal("session_scope"));
                                item.SessionScope = v_item_SessionScope_RAW is System.DBNull
                                    ? null
                                    : (string)v_item_SessionScope_RAW;
                            }

                            {
                                var v_item_LimitedUseID_RAW = reader.GetValue(reader.GetOrdinal("limited_use_id"));
                                // limited_use_id must again be a bigint, or unboxing to Int64?
                                // throws.
                                item.LimitedUseID = v_item_LimitedUseID_RAW is System.DBNull
                                    ? default(System.Int64?)
                                    : (System.Int64?)v_item_LimitedUseID_RAW;
                            }

                            results.Add(item);
                        }
                    }
                }
            }
            finally
            {
                // Closing happens whether reading finished or threw, but only for a connection
                // this call opened.
                if (needClose)
                {
                    connection.Close();
                }
            }
            // The buffered list is returned as an in-memory queryable; zero rows gives an empty
            // result.
            return results.AsQueryable();
        }

        /// <summary>
        /// Timeout overload for ticket authentication: the token source lives until the awaited
        /// inner call finishes, then is disposed.
        /// </summary>
        public async Task<IQueryable<UserSessionData>> UsersAuthenticateTicketAsync(
            System.Nullable<System.Guid> prmAuthenticationTicketId,
            System.Nullable<int> prmProductId,
            string prmIpAddress,
            System.Nullable<System.DateTime> prmExpiration)
        {
            var timeout = GetCommandTimeout();
            using var cts = new CancellationTokenSource(timeout);
            return await UsersAuthenticateTicketAsync(prmAuthenticationTicketId, prmProductId, prmIpAddress, prmExpiration, cts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs shared.users_select_authenticate_ticket with four inputs and maps rows exactly as
        /// the methods above do.
        /// </summary>
        public async Task<IQueryable<UserSessionData>> UsersAuthenticateTicketAsync(
            System.Nullable<System.Guid> prmAuthenticationTicketId,
            System.Nullable<int> prmProductId,
            string prmIpAddress,
            System.Nullable<System.DateTime> prmExpiration,
            CancellationToken cancellationToken)
        {
            var results = new List<UserSessionData>();
            DbConnection conn = this.Database.GetDbConnection();
            // Non-Npgsql connections are rejected before any state changes.
            if (conn is not NpgsqlConnection connection)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }
            bool needClose = false;
            // A connection that was already open is neither reopened nor closed by this call.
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
                    cmd.CommandText = "shared.users_select_authenticate_ticket";
                    var p_prm_authenticationTicketId = cmd.CreateParameter();
                    // The ticket id is a Guid; when absent it is sent as SQL NULL rather than
                    // Guid.Empty.
                    p_prm_authenticationTicketId.ParameterName = "prm_authentication_ticket_id";
                    p_prm_authenticationTicketId.Direction = ParameterDirection.Input;
                    p_prm_authenticationTicketId.DbType = DbType.Guid;
                    if (prmAuthenticationTicketId.HasValue)
                    {
                        p_prm_authenticationTicketId.Value = (object)prmAuthenticationTicketId.Value;
                    }
                    else
                    {
                        p_prm_authenticationTicketId.Size = -1;
                        p_prm_authenticationTicketId.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_authenticationTicketId);

                    var p_prm_productId = cmd.CreateParameter();
                    p_prm_productId.ParameterName = "prm_product_id";
                    p_prm_productId.Direction = ParameterDirection.Input;
                    p_prm_productId.DbType = DbType.Int32;
                    if (prmProductId.HasValue)
                    {
                        p_prm_productId.Value = (object)prmProductId.Value;
                    }
                    else
                    {
                        p_prm_productId.Size = -1;
                        p_prm_productId.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_productId);

                    var p_prm_ipAddress = cmd.CreateParameter();
                    p_prm_ipAddress.ParameterName = "prm_ip_address";
                    p_prm_ipAddress.Direction = ParameterDirection.Input;
                    p_prm_ipAddress.DbType = DbType.String;
                    p_prm_ipAddress.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmIpAddress != null)
                    {
                        p_prm_ipAddress.Value = (object)prmIpAddress;
                    }
                    else
                    {
                        p_prm_ipAddress.Size = -1;
                        p_prm_ipAddress.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_ipAddress);

                    var p_prm_expiration = cmd.CreateParameter();
                    // This procedure's argument is prm_expiration, not prm_expiration_utc as in
                    // the other two, so the names cannot be shared.
                    p_prm_expiration.ParameterName = "prm_expiration";
                    p_prm_expiration.Direction = ParameterDirection.Input;
                    // The value is sent unchanged; no conversion to UTC happens here.
                    p_prm_expiration.DbType = DbType.DateTime;
                    if (prmExpiration.HasValue)
                    {
                        p_prm_expiration.Value = (object)prmExpiration.Value;
                    }
                    else
                    {
                        p_prm_expiration.Size = -1;
                        p_prm_expiration.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p_prm_expiration);

                    // All four parameters exist before Prepare is called.
                    cmd.Prepare();

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The loop runs until the reader is exhausted, so every returned row is
                        // materialized before the method returns.
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var item = new UserSessionData();
                            item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                            item.UserName = reader.IsDBNull(reader.GetOrdinal("user_name"))
                                ? null
                                : (string)reader.GetValue(reader.GetOrdinal("user_name"));
                            item.SessionID = (System.Guid)reader.GetValue(reader.GetOrdinal("session_id"));
                            // The expiration column again fills ExpirationUtc, and a NULL there
                            // would throw on unboxing.
                            item.ExpirationUtc = (System.DateTime)reader.GetValue(reader.GetOrdinal("expiration"));
                            {
                                var v_item_LastPasswordChangedDate_RAW = reader.GetValue(reader.GetOrdinal("last_password_changed_date"));
                                item.LastPasswordChangedDate = v_item_LastPasswordChangedDate_RAW is System.DBNull
                                    ? default(System.DateTime?)
                                    : (System.DateTime?)v_item_LastPasswordChangedDate_RAW;
                            }

                            item.NonHumanAccount = (bool)reader.GetValue(reader.GetOrdinal("non_human_account"));
                            item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                            item.IsSystem = (bool)reader.GetValue(reader.GetOrdinal("is_system"));
                            item.IsLimitedUse = (bool)reader.GetValue(reader.GetOrdinal("is_limited_use"));
                            {
                                var v_item_SessionScope_RAW = reader.GetValue(reader.GetOrdinal("session_scope"));
                                item.SessionScope = v_item_SessionScope_RAW is System.DBNull
                                    ? null
                                    : (string)v_item_SessionScope_RAW;
                            }

                            {
                                var v_item_LimitedUseID_RAW = reader.GetValue(reader.GetOrdinal("limited_use_id"));
                                // A NULL limited_use_id yields null; a non-null value must be a
                                // bigint.
                                item.LimitedUseID = v_item_LimitedUseID_RAW is System.DBNull
                                    ? default(System.Int64?)
                                    : (System.Int64?)v_item_LimitedUseID_RAW;
                            }

                            results.Add(item);
                        }
                    }
                }
            }
            finally
            {
                // The close is skipped when the connection was open before the call.
                if (needClose)
                {
                    connection.Close();
                }
            }
            // The result is detached from the database and safe to enumerate after the connection
            // closes.
            return results.AsQueryable();
        }

        /// <summary>
        /// Windows authentication overload with seven inputs, including a SID, a domain and an
        /// is-system flag. It builds a timeout-bound token and forwards everything unchanged to the
        /// overload that takes a CancellationToken.
        /// </summary>
        public async Task<IQueryable<UserSessionData>> UsersAuthenticateWindowsAsync(
            System.Nullable<int> prmUserId,
            System.Nullable<int> prmProductId,
            string prmSid,
            string prmDomain,
            string prmIpAddress,
            System.Nullable<System.DateTime> prmExpiration,
            System.Nullable<bool> prmIsSystem)
        {
            var timeout = GetCommandTimeout();
            using var cts = new CancellationTokenSource(timeout);
            // Awaiting here keeps the token source from being disposed before the forwarded call
            // completes; if GetCommandTimeout's interval elapses first, that call is cancelled.
            return await UsersAuthenticateWindowsAsync(prmUserId, prmProductId, prmSid, prmDomain, prmIpAddress, prmExpiration, prmIsSystem, cts.Token).ConfigureAwait(false);
        }
    }
}
