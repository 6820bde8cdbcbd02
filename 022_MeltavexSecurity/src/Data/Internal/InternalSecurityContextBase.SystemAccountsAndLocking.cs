/*
 * Wraps PostgreSQL stored procedures in the shared schema that manage user records: inserting or
 * updating a user, creating and saving system accounts, locking a user by id, and a timed entry
 * point for an authentication lookup. Each procedure-calling method takes the EF Core context's
 * underlying connection and requires it to be an NpgsqlConnection. It opens the connection only if
 * it is not already open, and closes it afterwards only in that case. It then builds a
 * stored-procedure command with one input parameter per argument, mapping null to SQL NULL, plus
 * an unnamed Int32 parameter whose direction comes from ReturnValueParameterDirection. It executes
 * the command and returns that value, or 0 when it is NULL. The overloads without a token build a
 * CancellationTokenSource from GetCommandTimeout and delegate to the token-taking versions.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Npgsql;
using NpgsqlTypes;

using Meltavex.Utilities;

namespace Meltavex.Security.Data.Internal;

public partial class InternalSecurityContextBase :
    Meltavex.Security.Data.Internal.InternalSecurityContextBase<Npgsql.NpgsqlConnection>
{
    /// <summary>
    /// Sends thirteen user fields to shared.users_insert_or_update4 and returns the integer the
    /// procedure reports through the return parameter. No timeout is applied here beyond the token
    /// supplied by the caller. For example, a procedure result of 15 yields 15, while a NULL result
    /// yields the default 0, so callers cannot tell NULL from a real 0.
    /// </summary>
    public async Task<int> UsersInsertOrUpdateAsync(int? prmUserId, string prmUserName, bool? prmAnonymous, string prmFirstName, string prmLastName, string prmHomePhone, string prmWorkPhone, string prmDomain, bool? prmUseAdAuthentication, string prmEmail, bool? prmIsLdapUser, string prmAccountType, string prmOid, CancellationToken cancellationToken)
    {
        // Stays 0 unless the return parameter comes back with a non-NULL value after execution.
        var result = 0;

        // GetDbConnection hands back the connection the context itself uses, so the call shares
        // the context's connection rather than opening a separate one.
        var dbConnection = Database.GetDbConnection();
        // Rejects any other provider before anything is opened, because the parameters below set
        // Npgsql-specific types.
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        var needClose = false;
        // A connection that is already open, for example by the context or by a caller holding a
        // transaction, is reused as is. needClose records that this method did the opening.
        if (connection.State != ConnectionState.Open)
        {
            // The cancellation token is not passed here, so it governs only the command execution,
            // not the connection open.
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

#pragma warning disable CA2000 // Dispose objects before losing scope
        // The finally block puts the connection back in its original state even when preparation
        // or execution throws or is cancelled.
        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // With CommandType.StoredProcedure, Npgsql builds the invocation from this
                // schema-qualified name and the parameter collection. The name must match the
                // database routine exactly.
                cmd.CommandText = "shared.users_insert_or_update4";

                var parameterPrmUserId = cmd.CreateParameter();
                parameterPrmUserId.ParameterName = "prm_user_id";
                parameterPrmUserId.Direction = ParameterDirection.Input;
                parameterPrmUserId.DbType = DbType.Int32;
                // A value such as 7 is stored boxed as the parameter value. null is sent as
                // DBNull.Value so the procedure receives SQL NULL; Size is set to -1 only in that
                // branch.
                if (prmUserId != null)
                {
                    parameterPrmUserId.Value = prmUserId;
                }
                else
                {
                    parameterPrmUserId.Size = -1;
                    parameterPrmUserId.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmUserId);

                var parameterPrmUserName = cmd.CreateParameter();
                parameterPrmUserName.ParameterName = "prm_user_name";
                parameterPrmUserName.Direction = ParameterDirection.Input;
                parameterPrmUserName.DbType = DbType.String;
                // The later NpgsqlDbType assignment fixes the wire type to varchar instead of the
                // text type Npgsql maps DbType.String to, so the argument type lines up with a
                // varchar parameter.
                parameterPrmUserName.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmUserName != null)
                {
                    parameterPrmUserName.Value = prmUserName;
                }
                else
                {
                    parameterPrmUserName.Size = -1;
                    parameterPrmUserName.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmUserName);

                // Nullable booleans follow the same rule: true or false is passed through, and
                // null becomes SQL NULL rather than false.
                var parameterPrmAnonymous = cmd.CreateParameter();
                parameterPrmAnonymous.ParameterName = "prm_anonymous";
                parameterPrmAnonymous.Direction = ParameterDirection.Input;
                parameterPrmAnonymous.DbType = DbType.Boolean;
                if (prmAnonymous != null)
                {
                    parameterPrmAnonymous.Value = prmAnonymous;
                }
                else
                {
                    parameterPrmAnonymous.Size = -1;
                    parameterPrmAnonymous.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmAnonymous);

                var parameterPrmFirstName = cmd.CreateParameter();
                parameterPrmFirstName.ParameterName = "prm_first_name";
                parameterPrmFirstName.Direction = ParameterDirection.Input;
                parameterPrmFirstName.DbType = DbType.String;
                parameterPrmFirstName.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmFirstName != null)
                {
                    parameterPrmFirstName.Value = prmFirstName;
                }
                else
                {
                    parameterPrmFirstName.Size = -1;
                    parameterPrmFirstName.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmFirstName);

                var parameterPrmLastName = cmd.CreateParameter();
                parameterPrmLastName.ParameterName = "prm_last_name";
                parameterPrmLastName.Direction = ParameterDirection.Input;
                parameterPrmLastName.DbType = DbType.String;
                parameterPrmLastName.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmLastName != null)
                {
                    parameterPrmLastName.Value = prmLastName;
                }
                else
                {
                    parameterPrmLastName.Size = -1;
                    parameterPrmLastName.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmLastName);

                var parameterPrmHomePhone = cmd.CreateParameter();
                parameterPrmHomePhone.ParameterName = "prm_home_phone";
                parameterPrmHomePhone.Direction = ParameterDirection.Input;
                parameterPrmHomePhone.DbType = DbType.String;
                parameterPrmHomePhone.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmHomePhone != null)
                {
                    parameterPrmHomePhone.Value = prmHomePhone;
                }
                else
                {
                    parameterPrmHomePhone.Size = -1;
                    parameterPrmHomePhone.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmHomePhone);

                var parameterPrmWorkPhone = cmd.CreateParameter();
                parameterPrmWorkPhone.ParameterName = "prm_work_phone";
                parameterPrmWorkPhone.Direction = ParameterDirection.Input;
                parameterPrmWorkPhone.DbType = DbType.String;
                parameterPrmWorkPhone.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmWorkPhone != null)
                {
                    parameterPrmWorkPhone.Value = prmWorkPhone;
                }
                else
                {
                    parameterPrmWorkPhone.Size = -1;
                    parameterPrmWorkPhone.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmWorkPhone);

                var parameterPrmDomain = cmd.CreateParameter();
                parameterPrmDomain.ParameterName = "prm_domain";
                parameterPrmDomain.Direction = ParameterDirection.Input;
                parameterPrmDomain.DbType = DbType.String;
                parameterPrmDomain.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmDomain != null)
                {
                    parameterPrmDomain.Value = prmDomain;
                }
                else
                {
                    parameterPrmDomain.Size = -1;
                    parameterPrmDomain.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmDomain);

                // Like the other flags, an unset value reaches the procedure as NULL, so the
                // procedure, not this method, decides any default.
                var parameterPrmUseAdAuthentication = cmd.CreateParameter();
                parameterPrmUseAdAuthentication.ParameterName = "prm_use_ad_authentication";
                parameterPrmUseAdAuthentication.Direction = ParameterDirection.Input;
                parameterPrmUseAdAuthentication.DbType = DbType.Boolean;
                if (prmUseAdAuthentication != null)
                {
                    parameterPrmUseAdAuthentication.Value = prmUseAdAuthentication;
                }
                else
                {
                    parameterPrmUseAdAuthentication.Size = -1;
                    parameterPrmUseAdAuthentication.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmUseAdAuthentication);

                var parameterPrmEmail = cmd.CreateParameter();
                parameterPrmEmail.ParameterName = "prm_email";
                parameterPrmEmail.Direction = ParameterDirection.Input;
                parameterPrmEmail.DbType = DbType.String;
                parameterPrmEmail.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmEmail != null)
                {
                    parameterPrmEmail.Value = prmEmail;
                }
                else
                {
                    parameterPrmEmail.Size = -1;
                    parameterPrmEmail.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmEmail);

                var parameterPrmIsLdapUser = cmd.CreateParameter();
                parameterPrmIsLdapUser.ParameterName = "prm_is_ldap_user";
                parameterPrmIsLdapUser.Direction = ParameterDirection.Input;
                parameterPrmIsLdapUser.DbType = DbType.Boolean;
                if (prmIsLdapUser != null)
                {
                    parameterPrmIsLdapUser.Value = prmIsLdapUser;
                }
                else
                {
                    parameterPrmIsLdapUser.Size = -1;
                    parameterPrmIsLdapUser.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmIsLdapUser);

                // The account type and oid strings are passed through unchanged. An empty string
                // is sent as an empty varchar, not as NULL, because only null takes the DBNull
                // branch.
                var parameterPrmAccountType = cmd.CreateParameter();
                parameterPrmAccountType.ParameterName = "prm_account_type";
                parameterPrmAccountType.Direction = ParameterDirection.Input;
                parameterPrmAccountType.DbType = DbType.String;
                parameterPrmAccountType.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmAccountType != null)
                {
                    parameterPrmAccountType.Value = prmAccountType;
                }
                else
                {
                    parameterPrmAccountType.Size = -1;
                    parameterPrmAccountType.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmAccountType);

                var parameterPrmOid = cmd.CreateParameter();
                parameterPrmOid.ParameterName = "prm_oid";
                parameterPrmOid.Direction = ParameterDirection.Input;
                parameterPrmOid.DbType = DbType.String;
                parameterPrmOid.NpgsqlDbType = NpgsqlDbType.Varchar;
                if (prmOid != null)
                {
                    parameterPrmOid.Value = prmOid;
                }
                else
                {
                    parameterPrmOid.Size = -1;
                    parameterPrmOid.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmOid);

                // This parameter has no name and is not an input. Its direction comes from
                // ReturnValueParameterDirection, and its value after execution is the method's
                // result.
                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = DbType.Int32;
                returnValueParameter.Size = -1;
                _ = cmd.Parameters.Add(returnValueParameter);

                // Prepare runs synchronously before the asynchronous execution and works with the
                // full parameter set built above.
                cmd.Prepare();

                // The affected-row count is discarded; the method's result comes only from the
                // return parameter.
                _ = await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // The cast assumes the provider delivers a boxed Int32. Any other non-NULL type
                // would throw InvalidCastException here.
                if (returnValueParameter.Value is not DBNull)
                {
                    result = (int)returnValueParameter.Value;
                }
            }
        }
        finally
        {
            // Closes only a connection this call opened, so a connection the context or caller had
            // open stays open for their later work.
            if (needClose)
            {
                connection.Close();
            }
        }
#pragma warning restore CA2000 // Dispose objects before losing scope
        // Reached only when execution succeeded; failures and cancellations propagate as
        // exceptions after the finally block.
        return result;
    }

    /// <summary>
    /// Creates a timeout-bound token from GetCommandTimeout and delegates to the token-taking
    /// overload.
    /// </summary>
    public async Task<int> UsersInsertSystemAccountAsync(String prmUserName, Boolean? prmIsVisible, Boolean? prmAllowAutoLogin, Boolean? prmAccountIsLocked)
    {
        var timeout = GetCommandTimeout();
        // Because the call is awaited inside this method, the using declaration disposes the
        // source only after the inner call finishes. Returning the task directly would dispose it
        // while the command was still running.
        using var cancellationTokenSource = new CancellationTokenSource(timeout);
        return await UsersInsertSystemAccountAsync(prmUserName, prmIsVisible, prmAllowAutoLogin, prmAccountIsLocked, cancellationTokenSource.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Calls shared.users_insert_system_account with a user name and three optional flags, and
    /// returns the procedure's integer result, or 0 when it is NULL.
    /// </summary>
    public async Task<int> UsersInsertSystemAccountAsync(String prmUserName, Boolean? prmIsVisible, Boolean? prmAllowAutoLogin, Boolean? prmAccountIsLocked, CancellationToken cancellationToken)
    {
        var result = 0;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        var needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

#pragma warning disable CA2000 // Dispose objects before losing scope
        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // The parameter names below must match those declared by this procedure, since
                // each one is bound by name.
                cmd.CommandText = "shared.users_insert_system_account";

                var parameterPrmUserName = cmd.CreateParameter();
                parameterPrmUserName.ParameterName = "prm_user_name";
                parameterPrmUserName.Direction = ParameterDirection.Input;
                parameterPrmUserName.DbType = DbType.String;
                parameterPrmUserName.NpgsqlDbType = NpgsqlDbType.Varchar;
                // A null user name is sent as SQL NULL; whether the procedure accepts that is up
                // to the procedure.
                if (prmUserName != null)
                {
                    parameterPrmUserName.Value = prmUserName;
                }
                else
                {
                    parameterPrmUserName.Size = -1;
                    parameterPrmUserName.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmUserName);

                var parameterPrmIsVisible = cmd.CreateParameter();
                parameterPrmIsVisible.ParameterName = "prm_is_visible";
                parameterPrmIsVisible.Direction = ParameterDirection.Input;
                parameterPrmIsVisible.DbType = DbType.Boolean;
                // Visibility, auto-login and locked flags each map null to SQL NULL, so omitting a
                // flag is distinct from passing false.
                if (prmIsVisible != null)
                {
                    parameterPrmIsVisible.Value = prmIsVisible;
                }
                else
                {
                    parameterPrmIsVisible.Size = -1;
                    parameterPrmIsVisible.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmIsVisible);

                var parameterPrmAllowAutoLogin = cmd.CreateParameter();
                parameterPrmAllowAutoLogin.ParameterName = "prm_allow_auto_login";
                parameterPrmAllowAutoLogin.Direction = ParameterDirection.Input;
                parameterPrmAllowAutoLogin.DbType = DbType.Boolean;
                if (prmAllowAutoLogin != null)
                {
                    parameterPrmAllowAutoLogin.Value = prmAllowAutoLogin;
                }
                else
                {
                    parameterPrmAllowAutoLogin.Size = -1;
                    parameterPrmAllowAutoLogin.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmAllowAutoLogin);

                var parameterPrmAccountIsLocked = cmd.CreateParameter();
                parameterPrmAccountIsLocked.ParameterName = "prm_account_is_locked";
                parameterPrmAccountIsLocked.Direction = ParameterDirection.Input;
                parameterPrmAccountIsLocked.DbType = DbType.Boolean;
                if (prmAccountIsLocked != null)
                {
                    parameterPrmAccountIsLocked.Value = prmAccountIsLocked;
                }
                else
                {
                    parameterPrmAccountIsLocked.Size = -1;
                    parameterPrmAccountIsLocked.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmAccountIsLocked);

                // This is built the same way as in the other methods, so the shared handling of
                // ReturnValueParameterDirection applies to every procedure here.
                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = DbType.Int32;
                returnValueParameter.Size = -1;
                _ = cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                _ = await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // A NULL return leaves result at 0. A value such as 42 is cast and returned.
                if (returnValueParameter.Value is not DBNull)
                {
                    result = (int)returnValueParameter.Value;
                }
            }
        }
        finally
        {
            // Mirrors the open at the top: close only when this call did the opening.
            if (needClose)
            {
                connection.Close();
            }
        }
#pragma warning restore CA2000 // Dispose objects before losing scope
        return result;
    }

    /// <summary>
    /// Applies the command timeout through a token and delegates to the overload that takes one.
    /// </summary>
    public async Task<int> UsersLockByIDAsync(Int32? prmUserId)
    {
        var timeout = GetCommandTimeout();
        using var cancellationTokenSource = new CancellationTokenSource(timeout);
        return await UsersLockByIDAsync(prmUserId, cancellationTokenSource.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Calls shared.user_lock_by_id for a single user id and returns the procedure's integer
    /// result, or 0 when it is NULL.
    /// </summary>
    public async Task<int> UsersLockByIDAsync(Int32? prmUserId, CancellationToken cancellationToken)
    {
        var result = 0;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        var needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

#pragma warning disable CA2000 // Dispose objects before losing scope
        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Unlike the other procedures here, this routine name uses the singular "user"
                // prefix, and it must be kept exactly as the database defines it.
                cmd.CommandText = "shared.user_lock_by_id";

                var parameterPrmUserId = cmd.CreateParameter();
                parameterPrmUserId.ParameterName = "prm_user_id";
                parameterPrmUserId.Direction = ParameterDirection.Input;
                parameterPrmUserId.DbType = DbType.Int32;
                // A null id is sent as SQL NULL rather than being rejected here; the procedure
                // determines what that does.
                if (prmUserId != null)
                {
                    parameterPrmUserId.Value = prmUserId;
                }
                else
                {
                    parameterPrmUserId.Size = -1;
                    parameterPrmUserId.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmUserId);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = DbType.Int32;
                returnValueParameter.Size = -1;
                _ = cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                _ = await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // With only one input, the return parameter is the sole source of feedback on the
                // lock call.
                if (returnValueParameter.Value is not DBNull)
                {
                    result = (int)returnValueParameter.Value;
                }
            }
        }
        finally
        {
            if (needClose)
            {
                // Leaves an externally opened connection open so an enclosing transaction or later
                // query can continue on it.
                connection.Close();
            }
        }
#pragma warning restore CA2000 // Dispose objects before losing scope
        return result;
    }

    /// <summary>
    /// Applies the command timeout through a token and delegates to the token-taking save overload.
    /// </summary>
    public async Task<int> UsersSaveSystemAccountAsync(Int32? prmUserid, Boolean? prmAllowautologin, Boolean? prmAccountislocked)
    {
        var timeout = GetCommandTimeout();
        using var cancellationTokenSource = new CancellationTokenSource(timeout);
        return await UsersSaveSystemAccountAsync(prmUserid, prmAllowautologin, prmAccountislocked, cancellationTokenSource.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Calls shared.users_save_system_account to set the auto-login and locked flags for a user id,
    /// returning the procedure's integer result, or 0 when it is NULL.
    /// </summary>
    public async Task<int> UsersSaveSystemAccountAsync(Int32? prmUserid, Boolean? prmAllowautologin, Boolean? prmAccountislocked, CancellationToken cancellationToken)
    {
        var result = 0;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        var needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

#pragma warning disable CA2000 // Dispose objects before losing scope
        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "shared.users_save_system_account";

                // These parameter names have no underscore between words (prm_userid,
                // prm_allowautologin, prm_accountislocked), unlike the insert procedure. They must
                // match this procedure's declared names, since binding is by name.
                var parameterPrmUserid = cmd.CreateParameter();
                parameterPrmUserid.ParameterName = "prm_userid";
                parameterPrmUserid.Direction = ParameterDirection.Input;
                parameterPrmUserid.DbType = DbType.Int32;
                if (prmUserid != null)
                {
                    parameterPrmUserid.Value = prmUserid;
                }
                else
                {
                    parameterPrmUserid.Size = -1;
                    parameterPrmUserid.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmUserid);

                var parameterPrmAllowautologin = cmd.CreateParameter();
                parameterPrmAllowautologin.ParameterName = "prm_allowautologin";
                parameterPrmAllowautologin.Direction = ParameterDirection.Input;
                parameterPrmAllowautologin.DbType = DbType.Boolean;
                // A null flag reaches the procedure as SQL NULL, so passing null is not the same
                // as passing false.
                if (prmAllowautologin != null)
                {
                    parameterPrmAllowautologin.Value = prmAllowautologin;
                }
                else
                {
                    parameterPrmAllowautologin.Size = -1;
                    parameterPrmAllowautologin.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmAllowautologin);

                var parameterPrmAccountislocked = cmd.CreateParameter();
                parameterPrmAccountislocked.ParameterName = "prm_accountislocked";
                parameterPrmAccountislocked.Direction = ParameterDirection.Input;
                parameterPrmAccountislocked.DbType = DbType.Boolean;
                if (prmAccountislocked != null)
                {
                    parameterPrmAccountislocked.Value = prmAccountislocked;
                }
                else
                {
                    parameterPrmAccountislocked.Size = -1;
                    parameterPrmAccountislocked.Value = DBNull.Value;
                }
                cmd.Parameters.Add(parameterPrmAccountislocked);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = DbType.Int32;
                returnValueParameter.Size = -1;
                _ = cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                _ = await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // As in the other methods, a non-NULL result must be a boxed Int32 or the cast
                // throws.
                if (returnValueParameter.Value is not DBNull)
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
#pragma warning restore CA2000 // Dispose objects before losing scope
        // Returns after the finally block has closed any connection this call opened.
        return result;

    }

    /// <summary>
    /// Timed entry point for the authentication lookup by user name. It builds a token from
    /// GetCommandTimeout and awaits the token-taking overload, which returns an IQueryable of
    /// UserAuthenticationData.
    /// </summary>
    public async Task<IQueryable<UserAuthenticationData>> UsersSelectForAuthenticationAsync(String prmUserName)
    {
        var timeout = GetCommandTimeout();
        // Disposing the source after the await completes keeps the timeout active for the whole
        // inner call.
        using var cancellationTokenSource = new CancellationTokenSource(timeout);
        return await UsersSelectForAuthenticationAsync(prmUserName, cancellationTokenSource.Token).ConfigureAwait(false);
    }
}
