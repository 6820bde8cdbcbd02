/*
 * Runs PostgreSQL stored procedures in the shared schema over the Npgsql connection behind this EF
 * Core context, bypassing EF's own command pipeline. One method reads authentication rows into
 * UserAuthenticationData objects. The other procedures each have two overloads: one without a
 * token builds a CancellationTokenSource from GetCommandTimeout and delegates to the overload that
 * takes a token. That overload adds the input parameters and a return-value parameter whose
 * direction comes from ReturnValueParameterDirection, then reads the integer result. Every method
 * opens the context's connection only if it is not already open, and closes it only in that case.
 */
namespace Meltavex.Security.Data.Internal;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using Npgsql;

// This entire file only exists to workaround a bug in Entity Framework
// (which still isn't fixed, afaik)
// https://github.com/dotnet/efcore/issues/10707
// TL;DR: In the database model for EF Core, the generated DTO data will reference
// a Stored Procedure from the database and then create an async runner method for it.
// The "Return" parameter (For the stored procedure) always gets the wrong direction.
// To hack this, I am creating a property in these "partial" methods for the context
// where we can manually set the direction of the parameter from any stored procedure
// using a property in the DbContext object.  Super hacky, but works.  See the existing,
// already generated code for UsersSelectValidatePasswordAsync to see how to use this.
public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
{
    /// <summary>
    /// Static, so a change applies to every context instance in the process rather than one object;
    /// it starts at 30 seconds.
    /// </summary>
    public static int DefaultCommandTimeoutInSeconds { get; set; } = 30;

    /// <summary>
    /// Selects a login to match the username
    /// </summary>
    /// <param name="prmUserName"></param>
    /// <param name="cancellationToken"></param>
    public async Task<IQueryable<UserAuthenticationData>> UsersSelectForAuthenticationAsync(string prmUserName, CancellationToken cancellationToken)
    {
        // Rows are collected eagerly into this list, so the reader and connection can be released
        // before the caller enumerates anything.
        var results = new List<UserAuthenticationData>();
        // The raw ADO.NET connection is taken from EF so the command can set Npgsql-specific types
        // such as citext; any other provider is rejected by the type test below.
        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        // Records whether this call opened the connection. The finally block uses it to close only
        // what it opened, so a connection already opened by EF or by the caller, for example
        // inside a transaction, stays open.
        bool needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            // OpenAsync is given no cancellation token here, so only the command execution and row
            // reads below observe the caller's token.
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        // The finally block puts the connection back in its earlier state even when execution,
        // reading or a cast below throws.
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            // With CommandType.StoredProcedure, Npgsql builds the call from this name and the
            // parameters added below.
            cmd.CommandText = "shared.user_select_pre_authenticate_isldapuser";

            // Parameter: prm_user_name
            var prmUserNameParam = cmd.CreateParameter();
            prmUserNameParam.ParameterName = "prm_user_name";
            prmUserNameParam.Direction = ParameterDirection.Input;
            prmUserNameParam.DbType = DbType.String;
            // Setting NpgsqlDbType after DbType makes the value go to PostgreSQL as citext
            // (case-insensitive text) instead of the plain text mapping that DbType.String alone
            // would give.
            prmUserNameParam.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

            if (prmUserName != null)
                prmUserNameParam.Value = (string)prmUserName;
            else
            {
                // A null argument is sent as DBNull.Value, which reaches the procedure as SQL
                // NULL; Size -1 is set alongside it in this null branch.
                prmUserNameParam.Size = -1;
                prmUserNameParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmUserNameParam);

            // Prepare is called after all parameters are added, because the parameter list and
            // types are part of what gets prepared.
            cmd.Prepare();

            // The using declaration disposes the reader when the try block ends, which happens
            // before the finally block closes the connection.
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var x = new UserAuthenticationData();

                // Columns are looked up by name with GetOrdinal, so a procedure that renames or
                // drops a column makes this throw. user_id is unboxed straight to int, so a NULL
                // there would throw InvalidCastException instead of mapping to null.
                x.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));

                var prmPasswordSalt = reader.GetValue(reader.GetOrdinal("password_salt"));
                // Nullable columns follow one pattern: DBNull becomes null and any other value is
                // cast. For example, password_format NULL gives PasswordFormat null, and 2 gives
                // 2.
                x.PasswordSalt = prmPasswordSalt is DBNull ? null : (string)prmPasswordSalt;

                var prmPasswordFormat = reader.GetValue(reader.GetOrdinal("password_format"));
                x.PasswordFormat = prmPasswordFormat is DBNull ? null : (int?)prmPasswordFormat;

                var prmFailedPasswordAttemptCount = reader.GetValue(reader.GetOrdinal("failed_password_attempt_count"));
                x.FailedPasswordAttemptCount = prmFailedPasswordAttemptCount is DBNull ? null : (int?)prmFailedPasswordAttemptCount;

                var prmFailedPasswordAttemptDate = reader.GetValue(reader.GetOrdinal("failed_password_attempt_date"));
                x.FailedPasswordAttemptDate = prmFailedPasswordAttemptDate is DBNull ? null : (DateTime?)prmFailedPasswordAttemptDate;

                var prmLastPasswordChangedDate = reader.GetValue(reader.GetOrdinal("last_password_changed_date"));
                x.LastPasswordChangedDate = prmLastPasswordChangedDate is DBNull ? null : (DateTime?)prmLastPasswordChangedDate;

                // These three flags and is_ldap_user below are unboxed directly to bool with no
                // DBNull check, so the procedure must return non-NULL values for them.
                x.AccountIsLocked = (bool)reader.GetValue(reader.GetOrdinal("account_is_locked"));
                x.PasswordRequiresChange = (bool)reader.GetValue(reader.GetOrdinal("password_requires_change"));
                x.UseADAuthentication = (bool)reader.GetValue(reader.GetOrdinal("use_ad_authentication"));

                var prmDomain = reader.GetValue(reader.GetOrdinal("domain"));
                x.Domain = prmDomain is DBNull ? null : (string)prmDomain;

                var prmSecondFactorData = reader.GetValue(reader.GetOrdinal("second_factor_data"));
                x.SecondFactorData = prmSecondFactorData is DBNull ? null : (string)prmSecondFactorData;

                var prmCreatedOnDate = reader.GetValue(reader.GetOrdinal("created_on_date"));
                x.CreatedOnDate = prmCreatedOnDate is DBNull ? null : (DateTime?)prmCreatedOnDate;

                x.IsLdapUser = (bool)reader.GetValue(reader.GetOrdinal("is_ldap_user"));

                // One object per row. A user name that matches no rows leaves the list empty, and
                // the method returns an empty queryable, not null.
                results.Add(x);
            }
        }
        finally
        {
            // Close runs only when this method opened the connection; see needClose above.
            if (needClose)
                connection.Close();

        }

        // AsQueryable wraps the in-memory list, so further LINQ on the result runs in memory and
        // never sends SQL to the database.
        return results.AsQueryable();
    }


    /// <summary>
    /// Validates a user's password.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmPassword"></param>

    public async Task<int> UsersSelectValidatePasswordAsync(System.Nullable<int> prmUserId, string prmPassword)
    {
        // The token source cancels itself once the timeout from GetCommandTimeout elapses, which
        // bounds the whole call for callers that pass no token.
        TimeSpan defaultCommandTimeout = GetCommandTimeout();
        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(defaultCommandTimeout))
        {
            // The call is awaited inside the using block so the token source is not disposed while
            // the procedure is still running. Returning the task directly would dispose it as soon
            // as the method returned.
            return await UsersSelectValidatePasswordAsync(prmUserId, prmPassword, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Validates a user's password.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmPassword"></param>
    /// <param name="cancellationToken"></param>

    public async Task<int> UsersSelectValidatePasswordAsync(System.Nullable<int> prmUserId, string prmPassword, CancellationToken cancellationToken)
    {
        // Stays 0 when the procedure's return value comes back as DBNull, so a caller cannot tell
        // a NULL result from a real 0.
        int result = default;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        bool needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "shared.users_select_validate_password";

            // Parameter: prm_user_id
            var prmUserIdParam = cmd.CreateParameter();
            prmUserIdParam.ParameterName = "prm_user_id";
            prmUserIdParam.Direction = ParameterDirection.Input;
            // Only DbType is set for integer and boolean parameters; Npgsql maps these to its
            // default PostgreSQL types, unlike the citext strings.
            prmUserIdParam.DbType = DbType.Int32;

            if (prmUserId != null)
                prmUserIdParam.Value = (int)prmUserId;
            else
            {
                prmUserIdParam.Size = -1;
                prmUserIdParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmUserIdParam);

            // Parameter: prm_password
            var prmPasswordParam = cmd.CreateParameter();
            prmPasswordParam.ParameterName = "prm_password";
            prmPasswordParam.Direction = ParameterDirection.Input;
            prmPasswordParam.DbType = DbType.String;
            // The password is sent with the same citext mapping as the user name.
            prmPasswordParam.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

            if (prmPassword != null)
                prmPasswordParam.Value = (string)prmPassword;
            else
            {
                prmPasswordParam.Size = -1;
                prmPasswordParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmPasswordParam);

            var returnValueParameter = cmd.CreateParameter();
            // The direction is read from the context's ReturnValueParameterDirection property
            // instead of being fixed here, so whoever sets that property controls how Npgsql binds
            // this parameter. The integer result is read from this parameter after execution.
            returnValueParameter.Direction = ReturnValueParameterDirection;
            returnValueParameter.DbType = DbType.Int32;
            // The return parameter has no name, so Npgsql identifies it by its position after the
            // inputs.
            returnValueParameter.Size = -1;
            cmd.Parameters.Add(returnValueParameter);

            cmd.Prepare();

            // ExecuteNonQueryAsync's own affected-row count is discarded; the method's result
            // comes only from the return-value parameter.
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // For example, if the procedure yields 1, result becomes 1; if it yields NULL, the
            // DBNull check skips the cast and result stays 0.
            if (returnValueParameter.Value is not DBNull)
                result = (int)returnValueParameter.Value;

        }
        finally
        {
            // Mirrors the open at the top: the connection is closed only if this call opened it.
            if (needClose)
                connection.Close();

        }

        // Reached only if execution succeeded; an exception from the command propagates after the
        // finally block runs.
        return result;
    }

    /// <summary>
    /// Sets the known vendor status for the user.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmIsVendor"></param>

    public async Task<int> UsersSetIsVendorAsync(System.Nullable<int> prmUserId, System.Nullable<bool> prmIsVendor)
    {
        // Same timeout wrapper as the password overload: the token source cancels after
        // GetCommandTimeout and is disposed only after the awaited call finishes.
        TimeSpan defaultCommandTimeout = GetCommandTimeout();
        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(defaultCommandTimeout))
        {
            return await UsersSetIsVendorAsync(prmUserId, prmIsVendor, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sets the known vendor status for the user.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmIsVendor"></param>
    /// <param name="cancellationToken"></param>

    public async Task<int> UsersSetIsVendorAsync(System.Nullable<int> prmUserId, System.Nullable<bool> prmIsVendor, CancellationToken cancellationToken)
    {
        // Default result 0, kept when the return value is DBNull.
        int result = default;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        bool needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            // Calls shared.user_set_is_vendor with a user id and a nullable flag.
            cmd.CommandText = "shared.user_set_is_vendor";

            // Parameter: prm_user_id
            var prmUserIdParam = cmd.CreateParameter();
            prmUserIdParam.ParameterName = "prm_user_id";
            prmUserIdParam.Direction = ParameterDirection.Input;
            prmUserIdParam.DbType = DbType.Int32;

            if (prmUserId != null)
                prmUserIdParam.Value = (int)prmUserId;
            else
            {
                prmUserIdParam.Size = -1;
                prmUserIdParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmUserIdParam);

            // Parameter: prm_is_vendor
            var prmIsVendorParam = cmd.CreateParameter();
            prmIsVendorParam.ParameterName = "prm_is_vendor";
            prmIsVendorParam.Direction = ParameterDirection.Input;
            // A null prmIsVendor is not turned into false; it reaches the procedure as SQL NULL
            // through the else branch below.
            prmIsVendorParam.DbType = DbType.Boolean;

            if (prmIsVendor != null)
                prmIsVendorParam.Value = (bool)prmIsVendor;
            else
            {
                prmIsVendorParam.Size = -1;
                prmIsVendorParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmIsVendorParam);

            var returnValueParameter = cmd.CreateParameter();
            // Same configurable direction as every other return parameter in this class, so
            // changing ReturnValueParameterDirection affects all of these procedures at once.
            returnValueParameter.Direction = ReturnValueParameterDirection;
            returnValueParameter.DbType = DbType.Int32;
            returnValueParameter.Size = -1;
            cmd.Parameters.Add(returnValueParameter);

            cmd.Prepare();

            // Only the token from the caller or the timeout wrapper can cancel execution; the
            // affected-row count is ignored.
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // A non-DBNull return value is unboxed to int, so the procedure's return type has to
            // arrive as a 32-bit integer for this cast to succeed.
            if (returnValueParameter.Value is not DBNull)
                result = (int)returnValueParameter.Value;

        }
        finally
        {
            // Leaves a connection that was already open untouched.
            if (needClose)
                connection.Close();

        }

        return result;
    }

    /// <summary>
    /// Sets the user's require password change column.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmPasswordRequiresChange"></param>

    public async Task<int> UsersSetRequirePasswordChangeByIDAsync(System.Nullable<int> prmUserId, System.Nullable<bool> prmPasswordRequiresChange)
    {
        // Timeout wrapper for the require-password-change procedure, built the same way as the
        // other token-less overloads.
        TimeSpan defaultCommandTimeout = GetCommandTimeout();
        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(defaultCommandTimeout))
        {
            return await UsersSetRequirePasswordChangeByIDAsync(prmUserId, prmPasswordRequiresChange, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sets the user's require password change column.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmPasswordRequiresChange"></param>
    /// <param name="cancellationToken"></param>

    public async Task<int> UsersSetRequirePasswordChangeByIDAsync(System.Nullable<int> prmUserId, System.Nullable<bool> prmPasswordRequiresChange, CancellationToken cancellationToken)
    {
        // 0 unless the procedure returns a non-NULL integer.
        int result = default;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        bool needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            // Both arguments are nullable; each null is sent as SQL NULL, and the procedure
            // receives it as given.
            cmd.CommandText = "shared.user_require_password_change_by_id";

            // Parameter: prm_user_id
            var prmUserIdParam = cmd.CreateParameter();
            prmUserIdParam.ParameterName = "prm_user_id";
            prmUserIdParam.Direction = ParameterDirection.Input;
            prmUserIdParam.DbType = DbType.Int32;

            if (prmUserId != null)
                prmUserIdParam.Value = (int)prmUserId;
            else
            {
                prmUserIdParam.Size = -1;
                prmUserIdParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmUserIdParam);

            // Parameter: prm_password_requires_change
            var prmPasswordRequiresChangeParam = cmd.CreateParameter();
            prmPasswordRequiresChangeParam.ParameterName = "prm_password_requires_change";
            prmPasswordRequiresChangeParam.Direction = ParameterDirection.Input;
            // Boolean input mapped through DbType only; true, false or NULL are the three values
            // the procedure can see.
            prmPasswordRequiresChangeParam.DbType = DbType.Boolean;

            if (prmPasswordRequiresChange != null)
                prmPasswordRequiresChangeParam.Value = (bool)prmPasswordRequiresChange;
            else
            {
                prmPasswordRequiresChangeParam.Size = -1;
                prmPasswordRequiresChangeParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmPasswordRequiresChangeParam);

            var returnValueParameter = cmd.CreateParameter();
            returnValueParameter.Direction = ReturnValueParameterDirection;
            returnValueParameter.DbType = DbType.Int32;
            returnValueParameter.Size = -1;
            cmd.Parameters.Add(returnValueParameter);

            cmd.Prepare();

            // Runs the procedure with the caller's or the timeout token; the result is taken from
            // the return parameter below.
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // Same DBNull handling: NULL gives 0, any integer is passed through unchanged.
            if (returnValueParameter.Value is not DBNull)
                result = (int)returnValueParameter.Value;

        }
        finally
        {
            // Closed only when needClose was set by the open at the top of this method.
            if (needClose)
                connection.Close();

        }

        return result;
    }

    /// <summary>
    /// Allows for the setting of the security id on the user record.
    /// Only supported if the server is setup to use AD authentication.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmNewSid"></param>

    public async Task<int> UsersSetSIDAsync(System.Nullable<int> prmUserId, string prmNewSid)
    {
        // Token-less overload; cancels the SID update after the GetCommandTimeout interval.
        TimeSpan defaultCommandTimeout = GetCommandTimeout();
        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(defaultCommandTimeout))
        {
            return await UsersSetSIDAsync(prmUserId, prmNewSid, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Allows for the setting of the security id on the user record.
    /// Only supported if the server is setup to use AD authentication.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="prmNewSid"></param>
    /// <param name="cancellationToken"></param>
    public async Task<int> UsersSetSIDAsync(System.Nullable<int> prmUserId, string prmNewSid, CancellationToken cancellationToken)
    {
        // Holds the procedure's return value, 0 if it returns NULL.
        int result = default;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        bool needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            // The new SID travels as a citext string next to the integer user id.
            cmd.CommandText = "shared.users_set_sid";

            // Parameter: prm_user_id
            var prmUserIdParam = cmd.CreateParameter();
            prmUserIdParam.ParameterName = "prm_user_id";
            prmUserIdParam.Direction = ParameterDirection.Input;
            prmUserIdParam.DbType = DbType.Int32;

            if (prmUserId != null)
                prmUserIdParam.Value = (int)prmUserId;
            else
            {
                prmUserIdParam.Size = -1;
                prmUserIdParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmUserIdParam);

            // Parameter: prm_new_sid
            var prmNewSidParam = cmd.CreateParameter();
            prmNewSidParam.ParameterName = "prm_new_sid";
            prmNewSidParam.Direction = ParameterDirection.Input;
            prmNewSidParam.DbType = DbType.String;
            // citext here as well, so the string is passed to the procedure as case-insensitive
            // text.
            prmNewSidParam.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

            if (prmNewSid != null)
                prmNewSidParam.Value = (string)prmNewSid;
            else
            {
                prmNewSidParam.Size = -1;
                prmNewSidParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmNewSidParam);

            var returnValueParameter = cmd.CreateParameter();
            // Return parameter added last, after both inputs, with the shared configurable
            // direction.
            returnValueParameter.Direction = ReturnValueParameterDirection;
            returnValueParameter.DbType = DbType.Int32;
            returnValueParameter.Size = -1;
            cmd.Parameters.Add(returnValueParameter);

            cmd.Prepare();

            // Cancellation through the token can interrupt the command; an open connection that
            // this method opened is still closed by the finally block.
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // A NULL return value leaves result at 0; an integer such as 1 is returned as 1.
            if (returnValueParameter.Value is not DBNull)
                result = (int)returnValueParameter.Value;

        }
        finally
        {
            // Restores the connection state that existed before the call.
            if (needClose)
                connection.Close();

        }

        return result;
    }

    /// <summary>
    /// Removes the lock on a user account.
    /// </summary>
    /// <param name="prmUserId"></param>

    public async Task<int> UsersUnlockByIDAsync(System.Nullable<int> prmUserId)
    {
        // Token-less unlock overload; the same timeout and disposal order apply as in the other
        // wrappers.
        TimeSpan defaultCommandTimeout = GetCommandTimeout();
        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(defaultCommandTimeout))
        {
            return await UsersUnlockByIDAsync(prmUserId, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes the lock on a user account.
    /// </summary>
    /// <param name="prmUserId"></param>
    /// <param name="cancellationToken"></param>

    public async Task<int> UsersUnlockByIDAsync(System.Nullable<int> prmUserId, CancellationToken cancellationToken)
    {
        // Default 0, returned when the procedure yields NULL.
        int result = default;

        var dbConnection = Database.GetDbConnection();
        if (dbConnection is not NpgsqlConnection connection)
            throw new NotSupportedException("Unsupported database connection type.");

        bool needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            // The unlock procedure takes only the user id, so this command has one input plus the
            // return parameter.
            cmd.CommandText = "shared.user_un_lock_by_id";

            // Parameter: prm_user_id
            var prmUserIdParam = cmd.CreateParameter();
            prmUserIdParam.ParameterName = "prm_user_id";
            prmUserIdParam.Direction = ParameterDirection.Input;
            prmUserIdParam.DbType = DbType.Int32;

            if (prmUserId != null)
                prmUserIdParam.Value = (int)prmUserId;
            else
            {
                // A null id is sent as SQL NULL rather than rejected here, so the procedure's own
                // handling decides what happens.
                prmUserIdParam.Size = -1;
                prmUserIdParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(prmUserIdParam);

            var returnValueParameter = cmd.CreateParameter();
            // Direction comes from ReturnValueParameterDirection, like every return parameter in
            // this class.
            returnValueParameter.Direction = ReturnValueParameterDirection;
            returnValueParameter.DbType = DbType.Int32;
            returnValueParameter.Size = -1;
            cmd.Parameters.Add(returnValueParameter);

            cmd.Prepare();

            // The affected-row count is ignored; only the return parameter is read.
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // Unboxed to int only when not DBNull, so NULL yields 0.
            if (returnValueParameter.Value is not DBNull)
                result = (int)returnValueParameter.Value;

        }
        finally
        {
            if (needClose)
                connection.Close();

        }

        // Returns the unlock procedure's integer, or 0 when it returned NULL.
        return result;
    }


}
