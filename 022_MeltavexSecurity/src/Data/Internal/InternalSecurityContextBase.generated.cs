/*
 * Calls PostgreSQL stored procedures in the shared schema through the connection behind the Entity
 * Framework Core Database facade, one async method per procedure. Each procedure has a worker that
 * takes a CancellationToken. Most also have a convenience overload that builds a token from
 * GetCommandTimeout and forwards to it. Every worker follows the same sequence: require an
 * NpgsqlConnection, open it only if it is not already open, build a stored-procedure command with
 * input parameters in a fixed order plus an Int32 return value parameter, prepare it, execute it,
 * read the return value, and close the connection only if this call opened it.
 */
namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<Npgsql.NpgsqlConnection>
    {
        /// <summary>
        /// Runs shared.limited_use_tokens_delete_expired with no inputs and returns the procedure's
        /// Int32 return value. Unlike the other procedures here, it has no timeout overload in this
        /// file, so the caller must always supply the cancellation token.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LimitedUseTokensDeleteExpiredAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Stays 0 if the procedure's return value comes back as DBNull, so callers cannot tell
            // a null result from a real zero.
            int result = default;
            // Only the Npgsql provider is handled, because the commands below rely on Npgsql types
            // such as NpgsqlDbType.Citext. Any other provider's connection, or a null one, fails
            // the pattern match and raises NotSupportedException before any database work is done.
            if (Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(this.Database) is not Npgsql.NpgsqlConnection connection)
            {
                throw new System.NotSupportedException("Unsupported database connection type.");
            }

            // Records whether this call opened the connection. The finally block then closes only
            // connections it opened, and a connection that was already open stays open for whoever
            // owns it.
            var needClose = false;
            if (connection.State != System.Data.ConnectionState.Open)
            {
                // The connection is opened without the method's cancellationToken, so the token
                // takes effect only once the command is executing.
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            // The try/finally is placed after the open so a failure while building or running the
            // command still closes a connection this method opened.
            try
            {
                // The using declaration disposes the command when the try block exits, which
                // happens before the finally block closes the connection.
                using var cmd = connection.CreateCommand();
                // With CommandType.StoredProcedure, CommandText is only the schema-qualified
                // procedure name, and the provider builds the call from the parameters added
                // below.
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.limited_use_tokens_delete_expired";
                var returnValueParameter = cmd.CreateParameter();
                // The return value slot is given no name. Its direction comes from
                // ReturnValueParameterDirection rather than a literal, so every method in this
                // class reads results the same way.
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                // Size -1 places no length limit on the parameter. This is the same setting used
                // for null inputs elsewhere in the file.
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);
                // Prepare is called on every execution because each call builds a new command.
                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // The cast unboxes the value, so it succeeds only if the provider hands back a
                // boxed Int32; a DBNull result leaves result at its default of 0.
                if (returnValueParameter.Value is not System.DBNull)
                {
                    result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                // Skipped when the connection was already open on entry, so an outer caller's open
                // connection is never closed from here.
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Convenience overload: creates a token source that cancels itself once the command
        /// timeout from GetCommandTimeout has passed, then awaits the token-taking overload with
        /// that token. The await keeps the source alive until the call completes.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LimitedUseTokensInsertAsync(string prmKey, System.Guid? prmParameterUid, string prmParameters, System.DateTime? prmExpirationUtc, int? prmProductId, string prmAuditAs, int? prmMaximumUses, string prmRequiredResponse, bool? prmResponseCaseInsensitive, int? prmLockoutAttemptThreshold)
        {
            var commandTimeout = this.GetCommandTimeout();
            // The using disposes the token source after the awaited call returns, which also stops
            // its pending timer.
            using var timeout = new System.Threading.CancellationTokenSource(commandTimeout);
            return await LimitedUseTokensInsertAsync(prmKey, prmParameterUid, prmParameters, prmExpirationUtc, prmProductId, prmAuditAs, prmMaximumUses, prmRequiredResponse, prmResponseCaseInsensitive, prmLockoutAttemptThreshold, timeout.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs shared.limited_use_tokens_insert and returns its Int32 return value. Each of the
        /// ten arguments becomes one named input parameter, in the same order as the method
        /// signature. A null string or an empty nullable is sent as SQL NULL rather than left out,
        /// so the procedure always receives all ten arguments.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LimitedUseTokensInsertAsync(string prmKey, System.Guid? prmParameterUid, string prmParameters, System.DateTime? prmExpirationUtc, int? prmProductId, string prmAuditAs, int? prmMaximumUses, string prmRequiredResponse, bool? prmResponseCaseInsensitive, int? prmLockoutAttemptThreshold, System.Threading.CancellationToken cancellationToken)
        {
            int result = default;
            if (Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(this.Database) is not Npgsql.NpgsqlConnection connection)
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
                using var cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.limited_use_tokens_insert";
                var p = cmd.CreateParameter();
                // Parameters are bound by the prm_ names below, so these names must match the
                // procedure's argument names exactly. Renaming a C# argument is harmless, but
                // renaming one of these strings changes the call.
                p.ParameterName = "prm_key";
                p.Direction = System.Data.ParameterDirection.Input;
                p.DbType = System.Data.DbType.String;
                // NpgsqlDbType is set after DbType, so this later setting wins and the key is sent
                // as citext, PostgreSQL's case-insensitive text type. That lets the procedure
                // compare it without regard to case.
                p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                // A reference-type argument is checked against null, and a nullable value type
                // through HasValue. In either empty case the parameter carries DBNull.Value,
                // because a plain null Value would not be sent as SQL NULL.
                if (prmKey is not null)
                {
                    p.Value = prmKey;
                }
                else
                {
                    // Null inputs also get Size -1, matching the return value parameter. Non-null
                    // values keep the provider's default size.
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);
                var r = cmd.CreateParameter();
                r.ParameterName = "prm_parameter_uid";
                r.Direction = System.Data.ParameterDirection.Input;
                r.DbType = System.Data.DbType.Guid;
                // Guid.Empty is a real value and is sent as-is; only a null prmParameterUid
                // becomes SQL NULL.
                if (prmParameterUid.HasValue)
                {
                    r.Value = prmParameterUid.Value;
                }
                else
                {
                    r.Size = -1;
                    r.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(r);
                var s = cmd.CreateParameter();
                s.ParameterName = "prm_parameters";
                s.Direction = System.Data.ParameterDirection.Input;
                s.DbType = System.Data.DbType.String;
                // The parameters payload is also sent as citext, so anything the procedure
                // compares against this text will ignore case.
                s.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                if (prmParameters is not null)
                {
                    s.Value = prmParameters;
                }
                else
                {
                    s.Size = -1;
                    s.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(s);
                var u = cmd.CreateParameter();
                u.ParameterName = "prm_expiration_utc";
                u.Direction = System.Data.ParameterDirection.Input;
                // The DateTime value is passed through unchanged with DbType.DateTime. Nothing
                // here converts it to UTC or checks its Kind, despite the argument's name.
                u.DbType = System.Data.DbType.DateTime;
                if (prmExpirationUtc.HasValue)
                {
                    u.Value = prmExpirationUtc.Value;
                }
                else
                {
                    u.Size = -1;
                    u.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(u);
                var x = cmd.CreateParameter();
                x.ParameterName = "prm_product_id";
                x.Direction = System.Data.ParameterDirection.Input;
                x.DbType = System.Data.DbType.Int32;
                if (prmProductId.HasValue)
                {
                    x.Value = prmProductId.Value;
                }
                else
                {
                    x.Size = -1;
                    x.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(x);
                // The local names p, r, s, u, x, aa, ae, ai, am and aq carry no meaning; what
                // identifies each parameter is its ParameterName.
                var aa = cmd.CreateParameter();
                aa.ParameterName = "prm_audit_as";
                aa.Direction = System.Data.ParameterDirection.Input;
                aa.DbType = System.Data.DbType.String;
                aa.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                if (prmAuditAs is not null)
                {
                    aa.Value = prmAuditAs;
                }
                else
                {
                    aa.Size = -1;
                    aa.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(aa);
                var ae = cmd.CreateParameter();
                ae.ParameterName = "prm_maximum_uses";
                ae.Direction = System.Data.ParameterDirection.Input;
                ae.DbType = System.Data.DbType.Int32;
                // For example, prmMaximumUses = 3 is sent as Int32 3, while null is sent as SQL
                // NULL. How the procedure treats a NULL limit is decided on the server side.
                if (prmMaximumUses.HasValue)
                {
                    ae.Value = prmMaximumUses.Value;
                }
                else
                {
                    ae.Size = -1;
                    ae.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(ae);
                var ai = cmd.CreateParameter();
                ai.ParameterName = "prm_required_response";
                ai.Direction = System.Data.ParameterDirection.Input;
                ai.DbType = System.Data.DbType.String;
                // The required response is sent as citext too. It is sent alongside
                // prm_response_case_insensitive, which is passed separately as a nullable Boolean.
                ai.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                if (prmRequiredResponse is not null)
                {
                    ai.Value = prmRequiredResponse;
                }
                else
                {
                    ai.Size = -1;
                    ai.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(ai);
                var am = cmd.CreateParameter();
                am.ParameterName = "prm_response_case_insensitive";
                am.Direction = System.Data.ParameterDirection.Input;
                am.DbType = System.Data.DbType.Boolean;
                if (prmResponseCaseInsensitive.HasValue)
                {
                    am.Value = prmResponseCaseInsensitive.Value;
                }
                else
                {
                    am.Size = -1;
                    am.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(am);
                var aq = cmd.CreateParameter();
                aq.ParameterName = "prm_lockout_attempt_threshold";
                aq.Direction = System.Data.ParameterDirection.Input;
                aq.DbType = System.Data.DbType.Int32;
                if (prmLockoutAttemptThreshold.HasValue)
                {
                    aq.Value = prmLockoutAttemptThreshold.Value;
                }
                else
                {
                    aq.Size = -1;
                    aq.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(aq);
                // The return value parameter is added after all ten inputs, matching the pattern
                // used by every method in this class.
                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);
                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // For example, if the procedure returns 42, result becomes 42; if it returns NULL,
                // the method returns 0.
                if (returnValueParameter.Value is not System.DBNull)
                {
                    result = (int)returnValueParameter.Value;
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
        /// Convenience overload for shared.limited_use_tokens_update_parameters. It bounds the call
        /// with a token that cancels after GetCommandTimeout, then forwards to the token-taking
        /// overload.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LimitedUseTokensUpdateParametersAsync(string prmKey, string prmParameters)
        {
            var commandTimeout = this.GetCommandTimeout();
            using var timeout = new System.Threading.CancellationTokenSource(commandTimeout);
            return await LimitedUseTokensUpdateParametersAsync(prmKey, prmParameters, timeout.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs shared.limited_use_tokens_update_parameters with a key and a new parameters string,
        /// both sent as citext, and returns the procedure's Int32 return value, or 0 when that
        /// value is NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LimitedUseTokensUpdateParametersAsync(string prmKey, string prmParameters, System.Threading.CancellationToken cancellationToken)
        {
            int result = default;
            if (Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(this.Database) is not Npgsql.NpgsqlConnection connection)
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
                using var cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.limited_use_tokens_update_parameters";
                var p = cmd.CreateParameter();
                p.ParameterName = "prm_key";
                p.Direction = System.Data.ParameterDirection.Input;
                p.DbType = System.Data.DbType.String;
                // As in the insert, citext typing makes the key comparison case-insensitive on the
                // server.
                p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                if (prmKey is not null)
                {
                    p.Value = prmKey;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);
                var r = cmd.CreateParameter();
                r.ParameterName = "prm_parameters";
                r.Direction = System.Data.ParameterDirection.Input;
                r.DbType = System.Data.DbType.String;
                r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                if (prmParameters is not null)
                {
                    r.Value = prmParameters;
                }
                else
                {
                    // A null prmParameters is sent as SQL NULL rather than an empty string, so the
                    // procedure receives NULL.
                    r.Size = -1;
                    r.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(r);
                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);
                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                if (returnValueParameter.Value is not System.DBNull)
                {
                    result = (int)returnValueParameter.Value;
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
        /// Convenience overload: identifies the row by a parameter UID instead of a key, and
        /// forwards with a token built from the command timeout.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LimitedUseTokensUpdateParametersLegacyAsync(System.Guid? prmParameterUid, string prmParameters)
        {
            var commandTimeout = this.GetCommandTimeout();
            using var timeout = new System.Threading.CancellationTokenSource(commandTimeout);
            return await LimitedUseTokensUpdateParametersLegacyAsync(prmParameterUid, prmParameters, timeout.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs shared.limited_use_tokens_update_parameters_legacy. It follows the same steps as
        /// the key-based update, except that the first input is a nullable Guid named
        /// prm_parameter_uid with no citext typing.
        /// </summary>
        public async System.Threading.Tasks.Task<int> LimitedUseTokensUpdateParametersLegacyAsync(System.Guid? prmParameterUid, string prmParameters, System.Threading.CancellationToken cancellationToken)
        {
            int result = default;
            if (Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(this.Database) is not Npgsql.NpgsqlConnection connection)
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
                using var cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.limited_use_tokens_update_parameters_legacy";
                var p = cmd.CreateParameter();
                p.ParameterName = "prm_parameter_uid";
                p.Direction = System.Data.ParameterDirection.Input;
                p.DbType = System.Data.DbType.Guid;
                // A null prmParameterUid still reaches the procedure, as SQL NULL, because the
                // parameter is always added.
                if (prmParameterUid.HasValue)
                {
                    p.Value = prmParameterUid.Value;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);
                var r = cmd.CreateParameter();
                r.ParameterName = "prm_parameters";
                r.Direction = System.Data.ParameterDirection.Input;
                r.DbType = System.Data.DbType.String;
                r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                if (prmParameters is not null)
                {
                    r.Value = prmParameters;
                }
                else
                {
                    r.Size = -1;
                    r.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(r);
                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);
                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // Same contract as the other methods: a NULL return value leaves the result at 0,
                // and a non-Int32 value would make the unboxing cast throw InvalidCastException.
                if (returnValueParameter.Value is not System.DBNull)
                {
                    result = (int)returnValueParameter.Value;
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
        /// Convenience overload for shared.medical_group_privileges_delete, forwarding all four
        /// filter values with a token that cancels after the command timeout.
        /// </summary>
        public async System.Threading.Tasks.Task<int> MedicalGroupPrivilegesDeleteAsync(long? prmId, long? prmMedicalGroupId, int? prmProductId, string prmName)
        {
            var commandTimeout = this.GetCommandTimeout();
            using var timeout = new System.Threading.CancellationTokenSource(commandTimeout);
            return await MedicalGroupPrivilegesDeleteAsync(prmId, prmMedicalGroupId, prmProductId, prmName, timeout.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs shared.medical_group_privileges_delete with an id, a group id, a product id and a
        /// name. Every argument is nullable and is sent as SQL NULL when empty, so how the
        /// procedure combines or ignores NULL filters is decided on the server. Returns the
        /// procedure's Int32 return value, or 0 on NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<int> MedicalGroupPrivilegesDeleteAsync(long? prmId, long? prmMedicalGroupId, int? prmProductId, string prmName, System.Threading.CancellationToken cancellationToken)
        {
            int result = default;
            if (Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(this.Database) is not Npgsql.NpgsqlConnection connection)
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
                using var cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.medical_group_privileges_delete";
                var p = cmd.CreateParameter();
                p.ParameterName = "prm_id";
                p.Direction = System.Data.ParameterDirection.Input;
                // The two identifiers are sent as Int64 to match the long? arguments, while the
                // product id below is sent as Int32.
                p.DbType = System.Data.DbType.Int64;
                if (prmId.HasValue)
                {
                    p.Value = prmId.Value;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);
                var r = cmd.CreateParameter();
                r.ParameterName = "prm_medical_group_id";
                r.Direction = System.Data.ParameterDirection.Input;
                r.DbType = System.Data.DbType.Int64;
                if (prmMedicalGroupId.HasValue)
                {
                    r.Value = prmMedicalGroupId.Value;
                }
                else
                {
                    r.Size = -1;
                    r.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(r);
                var s = cmd.CreateParameter();
                s.ParameterName = "prm_product_id";
                s.Direction = System.Data.ParameterDirection.Input;
                s.DbType = System.Data.DbType.Int32;
                if (prmProductId.HasValue)
                {
                    s.Value = prmProductId.Value;
                }
                else
                {
                    s.Size = -1;
                    s.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(s);
                var u = cmd.CreateParameter();
                u.ParameterName = "prm_name";
                u.Direction = System.Data.ParameterDirection.Input;
                u.DbType = System.Data.DbType.String;
                // The privilege name is sent as citext, so names that differ only in letter case
                // compare as equal in the procedure.
                u.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                if (prmName is not null)
                {
                    u.Value = prmName;
                }
                else
                {
                    u.Size = -1;
                    u.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(u);
                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);
                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // The return value is read only after ExecuteNonQueryAsync has completed, since
                // output and return values are filled in by execution.
                if (returnValueParameter.Value is not System.DBNull)
                {
                    result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                // Closing here returns a connection this method opened to its prior closed state,
                // even if the procedure raised an error.
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// Convenience overload that returns a long rather than an int, forwarding the id, group
        /// id, product id, name and flag with a token that cancels after GetCommandTimeout. Its
        /// prmMedicalGroupId is int?, unlike the long? taken by the delete method above.
        /// </summary>
        public async System.Threading.Tasks.Task<long> MedicalGroupPrivilegesInsertOrUpdateAsync(long? prmId, int? prmMedicalGroupId, int? prmProductId, string prmName, bool? prmValue)
        {
            var commandTimeout = this.GetCommandTimeout();
            using var timeout = new System.Threading.CancellationTokenSource(commandTimeout);
            return await MedicalGroupPrivilegesInsertOrUpdateAsync(prmId, prmMedicalGroupId, prmProductId, prmName, prmValue, timeout.Token).ConfigureAwait(false);
        }
    }
}
