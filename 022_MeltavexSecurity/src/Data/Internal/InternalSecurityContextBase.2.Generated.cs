/*
 * Calls the PostgreSQL stored procedures shared.users_insert_or_update2 and
 * shared.users_insert_or_update3 through raw ADO.NET commands on the Npgsql connection that EF
 * Core's Database facade exposes, passing a user's identity, contact and authentication-flag
 * values. Each cancellable overload opens the connection only if it is closed, binds every
 * argument as a named input parameter (strings as citext, nulls as DBNull), adds an unnamed
 * return-value parameter, prepares and executes the command, and returns the procedure's Int32
 * result, or 0 when that result is NULL. Each token-less overload builds a token from
 * GetCommandTimeout and forwards its values in the same order to a cancellable overload.
 */
namespace Meltavex.Security.Data.Internal;

using System;
using System.Data;
using System.Linq.Expressions;
using System.Transactions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Npgsql;
public partial class InternalSecurityContextBase : InternalSecurityContextBase<Npgsql.NpgsqlConnection>
    {

        /// <summary>
        /// Cancellable overload for the base field set. It sends the eleven values to
        /// shared.users_insert_or_update2 and returns that procedure's return value. No argument is
        /// checked for null; each null is sent as SQL NULL, so what a missing id or name means is
        /// decided by the procedure. The caller's token is the only cancellation source here.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> UsersInsertOrUpdateAsync(
            System.Int32? prmUserId,
            string prmUserName,
            bool? prmAnonymous,
            string prmFirstName,
            string prmLastName,
            string prmHomePhone,
            string prmWorkPhone,
            string prmDomain,
            bool? prmUseAdAuthentication,
            string prmEmail,
            bool? prmIsLdapUser,
            System.Threading.CancellationToken cancellationToken
        )
        {
            // This stays 0 unless the procedure returns a non-null value, so a returned 0 and a
            // NULL result look the same to the caller.
            var result = default(System.Int32);
            // The command uses the context's own connection rather than a new one, so it runs on
            // whatever connection EF Core holds for this context.
            System.Data.Common.DbConnection dbConnection = Database.GetDbConnection();
            Npgsql.NpgsqlConnection connection = dbConnection as Npgsql.NpgsqlConnection;
            // The as-cast yields null for any other provider's connection. That case becomes a
            // NotSupportedException before anything is opened or sent.
            if (connection == null)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }
            // This records whether this method did the opening, so the finally block closes only a
            // connection it opened itself. A connection the caller already had open is left open.
            var needClose = false;
            if (connection.State != System.Data.ConnectionState.Open)
            {
                // OpenAsync gets no token, so cancellation first takes effect at execution.
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }
            // The try/finally ensures the close happens even if binding, Prepare or execution
            // throws or is cancelled.
            try
            {
                // The command is disposed at the end of this block, before the finally block may
                // close the connection.
                using (var cmd = connection.CreateCommand())
                {
                    // With StoredProcedure, Npgsql builds the call from CommandText and the named
                    // parameters. The schema-qualified name must therefore match a procedure in
                    // the database.
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "shared.users_insert_or_update2";
                    {
                        // Every input block follows one pattern: create the parameter, name it
                        // after the procedure argument, mark it Input, set its type, then assign
                        // the value or DBNull. The braces scope p, so the next block can reuse the
                        // name.
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_user_id";
                        p.Direction = ParameterDirection.Input;
                        // An explicit DbType keeps the parameter typed even when its value is
                        // DBNull, where no type can be inferred from the value.
                        p.DbType = System.Data.DbType.Int32;
                        if (prmUserId.HasValue)
                        {
                            p.Value = prmUserId.Value;
                        }
                        else
                        {
                            // A null id is sent as SQL NULL. Size -1 is set only on this null
                            // path; the value path keeps the default size.
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_user_name";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        // Assigning NpgsqlDbType after DbType overrides it, so the string binds as
                        // citext, PostgreSQL's case-insensitive text type, rather than plain text.
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        // Only null maps to DBNull. Any other string, whatever its length, is sent
                        // as given.
                        if (prmUserName != null)
                        {
                            p.Value = prmUserName;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_anonymous";
                        p.Direction = ParameterDirection.Input;
                        // Nullable booleans carry three states. For example, prmAnonymous = null
                        // sends NULL, not false; true and false pass through unchanged.
                        p.DbType = System.Data.DbType.Boolean;
                        if (prmAnonymous.HasValue)
                        {
                            p.Value = prmAnonymous.Value;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_first_name";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmFirstName != null)
                        {
                            p.Value = prmFirstName;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_last_name";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmLastName != null)
                        {
                            p.Value = prmLastName;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_home_phone";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmHomePhone != null)
                        {
                            p.Value = prmHomePhone;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_work_phone";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmWorkPhone != null)
                        {
                            p.Value = prmWorkPhone;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_domain";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmDomain != null)
                        {
                            p.Value = prmDomain;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        // The flag follows the same three-state rule: HasValue false sends NULL.
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_use_ad_authentication";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.Boolean;
                        if (prmUseAdAuthentication.HasValue)
                        {
                            p.Value = prmUseAdAuthentication.Value;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_email";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmEmail != null)
                        {
                            p.Value = prmEmail;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        // This is the last input of this variant, so eleven named inputs precede
                        // the return-value parameter.
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_is_ldap_user";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.Boolean;
                        if (prmIsLdapUser.HasValue)
                        {
                            p.Value = prmIsLdapUser.Value;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }

                    // The return-value parameter has no name. Its direction comes from
                    // ReturnValueParameterDirection on this context, and that property decides how
                    // the procedure's result reaches this slot.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = this.ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    // Size -1 together with DbType Int32 fixes the slot's type before any value
                    // exists.
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // Prepare runs after every parameter is added and while the connection is
                    // open, so the prepared statement covers all inputs and the return slot.
                    cmd.Prepare();
                    // The procedure's result arrives only through the return-value parameter; the
                    // affected-row count from ExecuteNonQueryAsync is discarded. If the token
                    // cancels, the await throws, result is never read, and the finally block still
                    // runs.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A DBNull result leaves result at 0. Any other value must be a boxed Int32,
                    // or the unboxing cast throws InvalidCastException.
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        result = (System.Int32)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                // Closing only when needClose is true returns the connection to the state it had
                // on entry.
                if (needClose)
                {
                    connection.Close();
                }
            }
            // For example, a procedure result of 42 returns 42, and a NULL result returns 0.
            return result;
        }
        /// <summary>
        /// Token-less overload that adds prmSecondFactorData to the base field set. It forwards all
        /// twelve values, in the same order, to the cancellable overload below. It passes a token
        /// that expires after the context's command timeout.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> UsersInsertOrUpdateAsync(
            System.Int32? prmUserId,
            string prmUserName,
            bool? prmAnonymous,
            string prmFirstName,
            string prmLastName,
            string prmHomePhone,
            string prmWorkPhone,
            string prmDomain,
            bool? prmUseAdAuthentication,
            string prmEmail,
            bool? prmIsLdapUser,
            string prmSecondFactorData
        )
        {
            // GetCommandTimeout supplies the deadline. For example, a 30-second TimeSpan makes the
            // token cancel 30 seconds after the source is created, and that time counts the whole
            // forwarded call, not only execution.
            System.TimeSpan timeout = GetCommandTimeout();
            // The using block disposes the source and its timer only after the awaited call
            // completes, so the token stays valid for the whole call.
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
            {
                // Awaiting inside the using block, instead of returning the task directly, is what
                // keeps the source alive until the forwarded call finishes.
                return await UsersInsertOrUpdateAsync(
                    prmUserId,
                    prmUserName,
                    prmAnonymous,
                    prmFirstName,
                    prmLastName,
                    prmHomePhone,
                    prmWorkPhone,
                    prmDomain,
                    prmUseAdAuthentication,
                    prmEmail,
                    prmIsLdapUser,
                    prmSecondFactorData,
                    cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Cancellable variant with second-factor data. It follows the same flow as the base
        /// overload but targets shared.users_insert_or_update3 and adds a twelfth input,
        /// prm_second_factor_data.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> UsersInsertOrUpdateAsync(
            System.Int32? prmUserId,
            string prmUserName,
            bool? prmAnonymous,
            string prmFirstName,
            string prmLastName,
            string prmHomePhone,
            string prmWorkPhone,
            string prmDomain,
            bool? prmUseAdAuthentication,
            string prmEmail,
            bool? prmIsLdapUser,
            string prmSecondFactorData,
            System.Threading.CancellationToken cancellationToken
        )
        {
            var result = default(System.Int32);
            // The same provider check applies here as in the base variant, along with the same
            // open-if-closed and close-only-if-opened rules around the context's connection.
            System.Data.Common.DbConnection dbConnection = Database.GetDbConnection();
            Npgsql.NpgsqlConnection connection = dbConnection as Npgsql.NpgsqlConnection;
            if (connection == null)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // This variant calls procedure 3. Its named inputs must still match that
                    // procedure's argument names, including the extra second-factor argument.
                    cmd.CommandText = "shared.users_insert_or_update3";
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_user_id";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.Int32;
                        if (prmUserId.HasValue)
                        {
                            p.Value = prmUserId.Value;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_user_name";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        // This string input binds as citext like the others, and null becomes SQL
                        // NULL.
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmUserName != null)
                        {
                            p.Value = prmUserName;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_anonymous";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.Boolean;
                        if (prmAnonymous.HasValue)
                        {
                            p.Value = prmAnonymous.Value;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_first_name";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmFirstName != null)
                        {
                            p.Value = prmFirstName;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_last_name";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmLastName != null)
                        {
                            p.Value = prmLastName;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_home_phone";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmHomePhone != null)
                        {
                            p.Value = prmHomePhone;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_work_phone";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmWorkPhone != null)
                        {
                            p.Value = prmWorkPhone;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_domain";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmDomain != null)
                        {
                            p.Value = prmDomain;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        // This three-state flag is handled exactly as in the base variant.
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_use_ad_authentication";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.Boolean;
                        if (prmUseAdAuthentication.HasValue)
                        {
                            p.Value = prmUseAdAuthentication.Value;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_email";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        if (prmEmail != null)
                        {
                            p.Value = prmEmail;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_is_ldap_user";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.Boolean;
                        if (prmIsLdapUser.HasValue)
                        {
                            p.Value = prmIsLdapUser.Value;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }

                    // In this variant the return-value parameter is added between prm_is_ldap_user
                    // and prm_second_factor_data. It is therefore not the last entry in
                    // cmd.Parameters. Its direction again comes from
                    // ReturnValueParameterDirection.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = this.ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    {
                        // This block binds the twelfth input, the one that distinguishes this
                        // variant from the base overload.
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_second_factor_data";
                        p.Direction = ParameterDirection.Input;
                        p.DbType = System.Data.DbType.String;
                        p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        // Only null is sent as DBNull; any non-null second-factor string is passed
                        // through unchanged.
                        if (prmSecondFactorData != null)
                        {
                            p.Value = prmSecondFactorData;
                        }
                        else
                        {
                            p.Size = -1;
                            p.Value = System.DBNull.Value;
                        }
                        cmd.Parameters.Add(p);
                    }

                    // Prepare runs only after the last input is in place, so all twelve inputs and
                    // the return slot are part of the prepared statement.
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Result handling matches the base variant: NULL gives 0, and a boxed Int32 is
                    // returned as is.
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        result = (System.Int32)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                // Even when execution throws or the token cancels, a connection this method opened
                // is closed here.
                if (needClose)
                {
                    connection.Close();
                }
            }
            // The returned value is either the procedure's Int32 result or the default 0.
            return result;
        }
        /// <summary>
        /// Token-less overload that takes prmAccountType and prmOid in place of second-factor data.
        /// Like the other token-less overload, it derives a deadline from GetCommandTimeout. It
        /// forwards all thirteen values, in order, plus that token to the overload with the same
        /// fields and a CancellationToken.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> UsersInsertOrUpdateAsync(
            System.Int32? prmUserId,
            string prmUserName,
            bool? prmAnonymous,
            string prmFirstName,
            string prmLastName,
            string prmHomePhone,
            string prmWorkPhone,
            string prmDomain,
            bool? prmUseAdAuthentication,
            string prmEmail,
            bool? prmIsLdapUser,
            string prmAccountType,
            string prmOid
        )
        {
            // The deadline is computed once per call, so every call starts its own timer.
            System.TimeSpan timeout = GetCommandTimeout();
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
            {
                // The forwarded call receives a token that cancels once the deadline passes. The
                // source is disposed only after that call completes.
                return await UsersInsertOrUpdateAsync(
                    prmUserId,
                    prmUserName,
                    prmAnonymous,
                    prmFirstName,
                    prmLastName,
                    prmHomePhone,
                    prmWorkPhone,
                    prmDomain,
                    prmUseAdAuthentication,
                    prmEmail,
                    prmIsLdapUser,
                    prmAccountType,
                    prmOid,
                    cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

    }
