using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<Npgsql.NpgsqlConnection>
    {
        /// <summary>
        /// Runs shared.external_parameters_lookup_insert on the context's own connection and
        /// returns the routine's integer result. If the routine yields NULL, the method returns 0,
        /// so callers can't tell a NULL result from a real 0. The token is passed only to
        /// execution, so opening the connection is not bound by it.
        /// </summary>
        public async Task<int> ExternalParametersLookupInsertAsync(System.Guid? prmParameterUid, string prmParameters, System.DateTime? prmExpirationUtc, int? prmProductId, string prmAuditAs, int? prmTotalUses, int? prmMaximumUses
            , CancellationToken cancellationToken)
        {
            // Grab the connection
            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection;
            // The "as" cast gives null for any provider other than Npgsql. In that case the method
            // throws before touching connection state, so there is nothing to close.
            if (connection == null)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }

            // Open the connection if need be
            bool needClose = false;
            // Any state other than Open leads to an open here. A connection the caller already
            // opened, for example for a transaction, is used as it is and left open afterwards.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Records that this call owns the open, so the finally block closes only what it
                // opened.
                needClose = true;
            }

            // Stays 0 unless the return value parameter comes back holding something other than
            // DBNull.
            int result = 0;
            // The finally block also runs when Prepare or execution throws, including on
            // cancellation, so a connection opened here never stays open after the call.
            try
            {
                // Configure the command for the stored procedure call
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The name is schema-qualified. The parameters below are added in the
                    // routine's argument order with its argument names. Adding, dropping or
                    // reordering one here must match the database signature, or the call fails at
                    // execution.
                    cmd.CommandText = "shared.external_parameters_lookup_insert";

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_parameter_uid";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Guid;
                        // Using Value = System.ValueType handles null values also
                        if (prmParameterUid != null)
                            p.Value = prmParameterUid;
                        else
                        {
                            // A null argument is sent as DBNull.Value with the DbType already set,
                            // so the routine receives SQL NULL rather than the argument being left
                            // out.
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        // For strings, NpgsqlDbType.Citext is set after DbType.String. Setting
                        // DbType again afterwards would replace citext with the plain text
                        // mapping.
                        p.ParameterName = "prm_parameters";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.String;
                        // Forcing the string type to NpgsqlDbType.Citext
                        ((NpgsqlParameter)p).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        // Using Value = System.ValueType handles null values also
                        if (prmParameters != null)
                            p.Value = prmParameters;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        // The DateTime is sent exactly as the caller gives it. Nothing here
                        // converts its Kind or shifts it to UTC, despite the argument name.
                        p.ParameterName = "prm_expiration_utc";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.DateTime;
                        // Using Value = System.ValueType handles null values also
                        if (prmExpirationUtc != null)
                            p.Value = prmExpirationUtc;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_product_id";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Int32;
                        // Using Value = System.ValueType handles null values also
                        if (prmProductId != null)
                            p.Value = prmProductId;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_audit_as";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.String;
                        // Forcing the string type to NpgsqlDbType.Citext
                        ((NpgsqlParameter)p).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        // Using Value = System.ValueType handles null values also
                        if (prmAuditAs != null)
                            p.Value = prmAuditAs;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_total_uses";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Int32;
                        // Using Value = System.ValueType handles null values also
                        if (prmTotalUses != null)
                            p.Value = prmTotalUses;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_maximum_uses";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Int32;
                        // Using Value = System.ValueType handles null values also
                        if (prmMaximumUses != null)
                            p.Value = prmMaximumUses;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    // Create the return value parameter
                    var returnValueParameter = cmd.CreateParameter();
                    // Added after every input, so it is not counted as a routine argument. Its
                    // value is read only after ExecuteNonQueryAsync completes.
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    // The result is later unboxed with (int). That throws InvalidCastException
                    // unless the returned value is a boxed Int32.
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;

                    // Add it to the DbParameter Collection
                    cmd.Parameters.Add(returnValueParameter);

                    // Important! Instructs the server to prepare this statement
                    cmd.Prepare();

                    // Call the function
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Retrieve the output result from the return value parameter
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                // Close the connection if we're the ones that opened it
                if (needClose)
                    connection.Close();
            }

            // Return the result
            return result;
        }
        /// <summary>
        /// Builds a CancellationTokenSource from GetCommandTimeout and calls the overload that
        /// takes a token. The source is disposed only after the awaited call finishes. A span of -1
        /// ms never cancels, and other negative spans make the constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public async Task<int> ExternalParametersLookupWithSecurityChallengeInsertAsync(System.Guid? prmParameterUid, string prmParameters, System.DateTime? prmExpirationUtc, int? prmProductId, string prmAuditAs, int? prmMaximumUses, string prmRequiredResponse, bool? prmRequiredResponseCaseinsensitive)
        {
            // Establish the timeout for this stored procedure entry point
            TimeSpan timeout = GetCommandTimeout();

            // Create the cancellation token based on the timeout value
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                // Invoke the overloaded stored procedure call
                return await ExternalParametersLookupWithSecurityChallengeInsertAsync(prmParameterUid, prmParameters, prmExpirationUtc, prmProductId, prmAuditAs, prmMaximumUses, prmRequiredResponse, prmRequiredResponseCaseinsensitive, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same open, prepare, execute and close pattern as ExternalParametersLookupInsertAsync. It
        /// calls a different routine that also takes a required response and a case-insensitivity
        /// flag, and it passes no total-uses argument.
        /// </summary>
        public async Task<int> ExternalParametersLookupWithSecurityChallengeInsertAsync(System.Guid? prmParameterUid, string prmParameters, System.DateTime? prmExpirationUtc, int? prmProductId, string prmAuditAs, int? prmMaximumUses, string prmRequiredResponse, bool? prmRequiredResponseCaseinsensitive
            , CancellationToken cancellationToken)
        {
            // Grab the connection
            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection;
            // Thrown before the connection is touched, so a non-Npgsql provider leaves the
            // connection unchanged.
            if (connection == null)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }

            // Open the connection if need be
            bool needClose = false;
            // An already open connection belongs to the caller and is not closed here.
            if (connection.State != ConnectionState.Open) 
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true; 
            }

            // Returned unchanged when the routine's result is NULL.
            int result = 0;
            try
            {
                // Configure the command for the stored procedure call
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The argument order and names below must match this routine's signature in
                    // the shared schema.
                    cmd.CommandText = "shared.external_parameters_lookup_with_security_challenge_insert";

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_parameter_uid";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Guid;
                        // Using Value = System.ValueType handles null values also
                        if (prmParameterUid != null)
                            p.Value = prmParameterUid;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_parameters";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.String;
                        // Forcing the string type to NpgsqlDbType.Citext
                        ((NpgsqlParameter)p).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        // Using Value = System.ValueType handles null values also
                        if (prmParameters != null)
                            p.Value = prmParameters;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_expiration_utc";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.DateTime;
                        // Using Value = System.ValueType handles null values also
                        if (prmExpirationUtc != null)
                            p.Value = prmExpirationUtc;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_product_id";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Int32;
                        // Using Value = System.ValueType handles null values also
                        if (prmProductId != null)
                            p.Value = prmProductId;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_audit_as";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.String;
                        // Forcing the string type to NpgsqlDbType.Citext
                        ((NpgsqlParameter)p).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        // Using Value = System.ValueType handles null values also
                        if (prmAuditAs != null)
                            p.Value = prmAuditAs;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        // The total-uses argument the other insert sends is not part of this
                        // routine's argument list.
                        p.ParameterName = "prm_maximum_uses";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Int32;
                        // Using Value = System.ValueType handles null values also
                        if (prmMaximumUses != null)
                            p.Value = prmMaximumUses;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        // Sent as citext like the other strings. A null response goes to the
                        // routine as SQL NULL.
                        p.ParameterName = "prm_required_response";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.String;
                        // Forcing the string type to NpgsqlDbType.Citext
                        ((NpgsqlParameter)p).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                        // Using Value = System.ValueType handles null values also
                        if (prmRequiredResponse != null)
                            p.Value = prmRequiredResponse;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        // A null flag is sent as SQL NULL, not false.
                        p.ParameterName = "prm_required_response_caseinsensitive";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Boolean;
                        // Using Value = System.ValueType handles null values also
                        if (prmRequiredResponseCaseinsensitive != null)
                            p.Value = prmRequiredResponseCaseinsensitive;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    // Create the return value parameter
                    var returnValueParameter = cmd.CreateParameter();
                    // Added after all inputs and read back once execution completes.
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;

                    // Add it to the DbParameter Collection
                    cmd.Parameters.Add(returnValueParameter);

                    // Important! Instructs the server to prepare this statement
                    cmd.Prepare();

                    // Call the function
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Retrieve the output result from the return value parameter
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                // Close the connection if we're the ones that opened it
                if (needClose)
                    connection.Close();
            }

            // Return the result
            return result;
        }

        /// <summary>
        /// Builds a CancellationTokenSource from GetCommandTimeout and calls the overload that
        /// takes a token. The source is disposed after the awaited call returns.
        /// </summary>
        public async Task<int> FacilitiesDeleteAsync(int? prmFacilityId)
        {
            // Establish the timeout for this stored procedure entry point
            TimeSpan timeout = GetCommandTimeout();

            // Create the cancellation token based on the timeout value
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                // Invoke the overloaded stored procedure call
                return await FacilitiesDeleteAsync(prmFacilityId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.facilities_delete and returns its integer result, or 0 when the routine
        /// yields NULL. A null id is passed as SQL NULL, not rejected here.
        /// </summary>
        public async Task<int> FacilitiesDeleteAsync(int? prmFacilityId
            , CancellationToken cancellationToken)
        {
            // Grab the connection
            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection;
            // Only an Npgsql connection is supported. Any other provider throws before an open is
            // attempted.
            if (connection == null)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }

            // Open the connection if need be
            bool needClose = false;
            // A caller's open connection is reused and left open.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            // Stays 0 unless a non-NULL result comes back.
            int result = 0;
            try
            {
                // Configure the command for the stored procedure call
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The single argument below must match the routine's argument name and type.
                    cmd.CommandText = "shared.facilities_delete";

                    {
                        // Create cmd parameter
                        var p = cmd.CreateParameter();
                        p.ParameterName = "prm_facility_id";
                        p.Direction = ParameterDirection.Input;

                        // This prepares the parameter for proper type and more importantly, length/size
                        p.DbType = DbType.Int32;
                        // Using Value = System.ValueType handles null values also
                        if (prmFacilityId != null)
                            p.Value = prmFacilityId;
                        else
                        {
                            p.Size = -1;
                            p.Value = DBNull.Value;
                        }

                        // Add cmd parameter
                        cmd.Parameters.Add(p);
                    }

                    // Create the return value parameter
                    var returnValueParameter = cmd.CreateParameter();
                    // Added after the input so it does not count as a routine argument.
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;

                    // Add it to the DbParameter Collection
                    cmd.Parameters.Add(returnValueParameter);

                    // Important! Instructs the server to prepare this statement
                    cmd.Prepare();

                    // Call the function
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Retrieve the output result from the return value parameter
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                // Close the connection if we're the ones that opened it
                if (needClose)
                    connection.Close();
            }

            // Return the result
            return result;
        }
        /// <summary>
        /// Builds a CancellationTokenSource from GetCommandTimeout and forwards all eighteen
        /// arguments, in the same order, to the overload that takes a token. Many neighbouring
        /// arguments are strings, so swapping two of them still compiles and sends the values to
        /// the wrong routine arguments. The two image arrays pair with the format string that
        /// follows each one.
        /// </summary>
        public async Task<int> FacilitiesInsertOrUpdateAsync(int? prmFacilityId, string prmName, string prmDescription, int? prmDefaultSiteId, string prmContactName, string prmAddress1, string prmAddress2, string prmCity, string prmState, string prmZip, string prmPhone, string prmFax, string prmEmail, string prmWebAddress, byte[] prmLargeImage, string prmLargeImageFormat, byte[] prmSmallImage, string prmSmallImageFormat)
        {
            // Establish the timeout for this stored procedure entry point
            TimeSpan timeout = GetCommandTimeout();

            // Create the cancellation token based on the timeout value
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                // Invoke the overloaded stored procedure call
                return await FacilitiesInsertOrUpdateAsync(prmFacilityId, prmName, prmDescription, prmDefaultSiteId, prmContactName, prmAddress1, prmAddress2, prmCity, prmState, prmZip, prmPhone, prmFax, prmEmail, prmWebAddress, prmLargeImage, prmLargeImageFormat, prmSmallImage, prmSmallImageFormat, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }
    }
}
