/*
 * Exposes a set of PostgreSQL stored procedures as async methods on an EF Core context whose
 * connection is an NpgsqlConnection. The procedures cover session tickets, session permissions,
 * logout, session maintenance, activity recording, department upserts and external parameter
 * lookups. The calls come in pairs: the overload without a token turns GetCommandTimeout into a
 * timed CancellationTokenSource and delegates to the token-taking overload. That overload borrows
 * the context's connection, opens it if needed, builds a stored procedure command with typed
 * inputs and a trailing result parameter, executes it, and maps a DBNull result to the type's
 * default. The timeout is shared state: the CommandTimeout setter stores it in a field and mirrors
 * it to the database facade, while a static LoggerFactory is attached during OnConfiguring.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Meltavex.Security.Data.Internal
{
    /// <summary>
    /// This context class is for <see cref="Npgsql.NpgsqlConnection"/> database connections.
    /// </summary>
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<Npgsql.NpgsqlConnection>
    {
        /// <summary>
        /// The connection string is handed unchanged to the generic base, which is closed over
        /// NpgsqlConnection. The procedure methods rely on this, because they cast GetDbConnection
        /// to NpgsqlConnection and throw NotSupportedException when the cast fails.
        /// </summary>
        public InternalSecurityContextBase(string connectionString)
            : base(connectionString)
        {
        }

        // Private backing field that will carry the requested timeout.
        private System.TimeSpan _commandTimeout = System.TimeSpan.Zero;

        // A static logger factory that can be set externally.
        public static Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory { get; set; }

        /// <summary>
        /// Attaches the shared logger factory, when one is set, before letting the base class
        /// configure the same builder.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Copying the static property into a local means the null check and the
            // UseLoggerFactory call see the same object, even if another thread reassigns
            // LoggerFactory in between.
            var loggerFactory = LoggerFactory;
            if (loggerFactory != null)
            {
                optionsBuilder.UseLoggerFactory(loggerFactory);
            }
            // The base configuration runs after the logger is attached, and both steps write to
            // the same options builder.
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Sets the <see cref="System.TimeSpan"/> value to be used when invoking stored procedures for this <see cref="InternalSecurityContextBase" />.
        /// If context fails to provide a timeout, or sets a value of zero seconds, then the <see cref="DefaultCommandTimeoutInSeconds"/> will be used.
        /// </summary>
        public System.TimeSpan CommandTimeout
        {
            // Returns the effective timeout rather than the raw field. For example, if nothing was
            // set here and the facade holds 30, the getter reports 30 seconds.
            get { return this.GetCommandTimeout(); }
            set
            {
                // A nonzero value is also pushed to the database facade, so EF Core commands on this
                // context use the same limit as the stored procedure calls. Zero clears the facade's value.
                this._commandTimeout = value;
                if (this._commandTimeout == System.TimeSpan.Zero)
                {
                    this.Database.SetCommandTimeout(null);
                }
                else
                {
                    // For example, assigning TimeSpan.FromSeconds(90) stores 90 s in the field and
                    // makes the facade report 90. The field still takes priority when
                    // GetCommandTimeout is asked.
                    this.Database.SetCommandTimeout(this._commandTimeout);
                }
            }
        }

        ///<summary>
        /// Gets the <see cref="System.TimeSpan"/> value to use when executing stored procedure calls.
        /// This method can be overriden to provide your own strategy for determining a timeout.
        /// If this <see cref="InternalSecurityContextBase" /> has not had the <see cref="CommandTimeout"/> set - or it is set to <see cref="System.TimeSpan.Zero"/>
        /// then the value set on <see cref="Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade.GetCommandTimeout "/> will be used.
        /// If Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetCommandTimeout is not set (i.e. null), the <see cref="DefaultCommandTimeoutInSeconds"/> value will be used.
        ///</summary>
        protected override System.TimeSpan GetCommandTimeout()
        {
            // Resolution order: the field first, then the facade, then the default. With a field
            // of 2 minutes the result is 2 minutes whatever the facade holds. With a field of zero
            // and a facade of 45, the result is 45 s. With both unset, the result is
            // DefaultCommandTimeoutInSeconds.
            if (this._commandTimeout > System.TimeSpan.Zero)
            {
                return this._commandTimeout;
            }
            else
            {
                int? timeout = this.Database.GetCommandTimeout();
                // The facade keeps whole seconds as a nullable int, so it is converted back into a
                // TimeSpan here.
                return System.TimeSpan.FromSeconds(timeout ?? DefaultCommandTimeoutInSeconds);
            }
        }

        /// <summary>
        /// Every procedure method below gives its trailing result parameter this direction. Output
        /// means the driver writes the procedure's result back into that parameter's Value, which
        /// is where the methods read it from after execution.
        /// </summary>
        protected override System.Data.ParameterDirection ReturnValueParameterDirection
        {
            get
            {
                return ParameterDirection.Output;
            }
        }

        /// <summary>
        /// Token-less overload. The timer starts here, before the connection is opened, so any time
        /// spent opening counts against the same budget that later cancels ExecuteNonQueryAsync.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Guid> ActiveSessionCreateTicketAsync(System.Guid? prmSessionId)
        {
            var effectiveTimeout = this.GetCommandTimeout();
            // The await sits inside the using block, so the CancellationTokenSource is disposed
            // only after the delegated call has finished.
            using (var cts = new System.Threading.CancellationTokenSource(effectiveTimeout))
            {
                return await this.ActiveSessionCreateTicketAsync(prmSessionId, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.active_session_create_ticket for one session and returns the Guid the
        /// procedure produces. If the procedure yields NULL, it returns Guid.Empty.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Guid> ActiveSessionCreateTicketAsync(System.Guid? prmSessionId, System.Threading.CancellationToken cancellationToken)
        {
            System.Guid result = default(System.Guid);

            // Reuses the connection owned by the context instead of creating a new one. A
            // non-Npgsql connection is rejected before anything is opened.
            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection
                             ?? throw new System.NotSupportedException("Unsupported database connection type.");

            // Records whether this method opened the connection. A connection that was already
            // open, for example by the caller or by EF Core, is left open afterwards.
            var needClose = false;
            if (connection.State != System.Data.ConnectionState.Open)
            {
                // OpenAsync is called without the cancellation token, so only the execution step
                // below observes the timeout.
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    // With CommandType.StoredProcedure, the driver builds the procedure call from
                    // CommandText and the parameter list.
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    // The procedure name is schema-qualified, so the call does not depend on the
                    // connection's search path.
                    cmd.CommandText = "shared.active_session_create_ticket";

                    // input parameters
                    var p = cmd.CreateParameter();
                    // The parameter name is sent with the value and matches the procedure's
                    // argument name.
                    p.ParameterName = "prm_session_id";
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.DbType = System.Data.DbType.Guid;
                    // A null session id is sent as SQL NULL through DBNull.Value, and the size is
                    // set to -1 because there is no value to size it from.
                    if (prmSessionId.HasValue)
                    {
                        p.Value = prmSessionId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p);

                    // return value parameter, this must be declared after the input parameters
                    var returnValueParameter = cmd.CreateParameter();
                    // The result parameter has no name and is added last. Its direction comes from
                    // ReturnValueParameterDirection, which is Output for this context.
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Guid;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // Prepare runs synchronously and ignores the cancellation token.
                    cmd.Prepare();
                    // The affected-row count returned by ExecuteNonQueryAsync is discarded. The
                    // procedure's result arrives through returnValueParameter instead.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Map return value (handle null -> default)
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        // Unboxes the Guid. When the procedure returns NULL, result keeps
                        // default(Guid), so callers see Guid.Empty.
                        result = (System.Guid)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                // Runs on success and on exceptions, including cancellation, so a connection
                // opened by this method is always closed before the method returns.
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Token-less overload for adding a permission to a session. It uses the same
        /// timeout-to-CancellationTokenSource pattern as the ticket method.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionPermissionsInsertAsync(System.Guid? prmSessionId, System.String prmPermission)
        {
            var effectiveTimeout = this.GetCommandTimeout();
            using (var cts = new System.Threading.CancellationTokenSource(effectiveTimeout))
            {
                return await this.ActiveSessionPermissionsInsertAsync(prmSessionId, prmPermission, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.active_session_permissions_insert with a session id and a permission name.
        /// It returns the procedure's Int32 result, or 0 when that result is NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionPermissionsInsertAsync(System.Guid? prmSessionId, System.String prmPermission, System.Threading.CancellationToken cancellationToken)
        {
            System.Int32 result = default(System.Int32);

            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection
                             ?? throw new System.NotSupportedException("Unsupported database connection type.");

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

                    cmd.CommandText = "shared.active_session_permissions_insert";

                    // input parameters
                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_session_id";
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.DbType = System.Data.DbType.Guid;
                    if (prmSessionId.HasValue)
                    {
                        p.Value = prmSessionId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_permission";
                    r.Direction = System.Data.ParameterDirection.Input;
                    r.DbType = System.Data.DbType.String;
                    // This assignment comes after DbType, so the permission is sent as citext, the
                    // case-insensitive text type, rather than plain text.
                    r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    // A null permission is sent as SQL NULL. Any non-null string is passed through
                    // as is.
                    if (prmPermission != null)
                    {
                        r.Value = prmPermission;
                    }
                    else
                    {
                        r.Size = -1;
                        r.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(r);

                    // return value parameter, this must be declared after the input parameters
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Map return value (handle null -> default)
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        // A NULL result leaves 0 in place, so callers cannot tell a NULL from a
                        // real zero.
                        result = (System.Int32)returnValueParameter.Value;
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
        /// Token-less overload for logging a session out. The timer covers both opening the
        /// connection and execution.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionsLogoutAsync(System.Guid? prmSessionId)
        {
            var effectiveTimeout = this.GetCommandTimeout();
            using (var cts = new System.Threading.CancellationTokenSource(effectiveTimeout))
            {
                return await this.ActiveSessionsLogoutAsync(prmSessionId, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.sp_log_out for the given session and returns its Int32 result, or 0 for
        /// NULL. A null session id is sent as SQL NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionsLogoutAsync(System.Guid? prmSessionId, System.Threading.CancellationToken cancellationToken)
        {
            System.Int32 result = default(System.Int32);

            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection
                             ?? throw new System.NotSupportedException("Unsupported database connection type.");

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

                    cmd.CommandText = "shared.sp_log_out";

                    // input parameters
                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_session_id";
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.DbType = System.Data.DbType.Guid;
                    if (prmSessionId.HasValue)
                    {
                        p.Value = prmSessionId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p);

                    // return value parameter, this must be declared after the input parameters
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Map return value (handle null -> default)
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        result = (System.Int32)returnValueParameter.Value;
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
        /// Token-less overload for session maintenance. It takes no inputs and only bounds the call
        /// by the effective timeout.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionsPerformMaintenanceAsync()
        {
            var effectiveTimeout = this.GetCommandTimeout();
            using (var cts = new System.Threading.CancellationTokenSource(effectiveTimeout))
            {
                return await this.ActiveSessionsPerformMaintenanceAsync(cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.sp_meltavex_session_maintenance with no input parameters, so the output
        /// parameter is the only one in the collection. Returns its Int32 result, or 0 for NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionsPerformMaintenanceAsync(System.Threading.CancellationToken cancellationToken)
        {
            System.Int32 result = default(System.Int32);

            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection
                             ?? throw new System.NotSupportedException("Unsupported database connection type.");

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

                    cmd.CommandText = "shared.sp_meltavex_session_maintenance";

                    // return value parameter, this must be declared after the input parameters
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Map return value (handle null -> default)
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        result = (System.Int32)returnValueParameter.Value;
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
        /// Token-less overload for recording session activity. It wraps the token-taking version
        /// with a timeout-bound token.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionsReportActivityAsync(System.Guid? prmSessionId, System.DateTime? prmExpiration)
        {
            var effectiveTimeout = this.GetCommandTimeout();
            using (var cts = new System.Threading.CancellationTokenSource(effectiveTimeout))
            {
                return await this.ActiveSessionsReportActivityAsync(prmSessionId, prmExpiration, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.sp_record_session_activity with a session id and an expiration. Returns the
        /// procedure's Int32 result, or 0 for NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ActiveSessionsReportActivityAsync(System.Guid? prmSessionId, System.DateTime? prmExpiration, System.Threading.CancellationToken cancellationToken)
        {
            System.Int32 result = default(System.Int32);

            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection
                             ?? throw new System.NotSupportedException("Unsupported database connection type.");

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

                    cmd.CommandText = "shared.sp_record_session_activity";

                    // input parameters
                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_session_id";
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.DbType = System.Data.DbType.Guid;
                    if (prmSessionId.HasValue)
                    {
                        p.Value = prmSessionId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_expiration";
                    r.Direction = System.Data.ParameterDirection.Input;
                    // Unlike the string parameters, this one carries only a DbType, with no
                    // NpgsqlDbType override, so the driver maps the DateTime from DbType.DateTime.
                    r.DbType = System.Data.DbType.DateTime;
                    // A missing expiration is sent as SQL NULL instead of a placeholder date.
                    if (prmExpiration.HasValue)
                    {
                        r.Value = prmExpiration.Value;
                    }
                    else
                    {
                        r.Size = -1;
                        r.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(r);

                    // return value parameter, this must be declared after the input parameters
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Map return value (handle null -> default)
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        result = (System.Int32)returnValueParameter.Value;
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
        /// Token-less overload for the department upsert. It passes all five nullable inputs
        /// through unchanged, in the same order.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> DepartmentsInsertOrUpdateAsync(System.Int32? prmDepartmentId, System.String prmDepartmentName, System.String prmDescription, System.Int32? prmMedicalGroupId, System.Boolean? prmEnabled)
        {
            var effectiveTimeout = this.GetCommandTimeout();
            using (var cts = new System.Threading.CancellationTokenSource(effectiveTimeout))
            {
                return await this.DepartmentsInsertOrUpdateAsync(prmDepartmentId, prmDepartmentName, prmDescription, prmMedicalGroupId, prmEnabled, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.departments_insert_or_update with five inputs, each of which may be null
        /// and is then sent as SQL NULL. Returns the procedure's Int32 result, or 0 for NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> DepartmentsInsertOrUpdateAsync(System.Int32? prmDepartmentId, System.String prmDepartmentName, System.String prmDescription, System.Int32? prmMedicalGroupId, System.Boolean? prmEnabled, System.Threading.CancellationToken cancellationToken)
        {
            System.Int32 result = default(System.Int32);

            var connection = this.Database.GetDbConnection() as Npgsql.NpgsqlConnection
                             ?? throw new System.NotSupportedException("Unsupported database connection type.");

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

                    cmd.CommandText = "shared.departments_insert_or_update";

                    // input parameters
                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_department_id";
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.DbType = System.Data.DbType.Int32;
                    if (prmDepartmentId.HasValue)
                    {
                        p.Value = prmDepartmentId.Value;
                    }
                    else
                    {
                        p.Size = -1;
                        p.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_department_name";
                    r.Direction = System.Data.ParameterDirection.Input;
                    r.DbType = System.Data.DbType.String;
                    // The department name is sent as citext, the same way as the permission name
                    // above.
                    r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmDepartmentName != null)
                    {
                        r.Value = prmDepartmentName;
                    }
                    else
                    {
                        r.Size = -1;
                        r.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(r);

                    var s = cmd.CreateParameter();
                    s.ParameterName = "prm_description";
                    s.Direction = System.Data.ParameterDirection.Input;
                    s.DbType = System.Data.DbType.String;
                    // The description is also sent as citext, so a null description becomes SQL
                    // NULL rather than an empty value.
                    s.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmDescription != null)
                    {
                        s.Value = prmDescription;
                    }
                    else
                    {
                        s.Size = -1;
                        s.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(s);

                    var u = cmd.CreateParameter();
                    u.ParameterName = "prm_medical_group_id";
                    u.Direction = System.Data.ParameterDirection.Input;
                    u.DbType = System.Data.DbType.Int32;
                    // A null group id is sent as SQL NULL rather than 0, so the procedure can tell
                    // "no group" apart from a real id.
                    if (prmMedicalGroupId.HasValue)
                    {
                        u.Value = prmMedicalGroupId.Value;
                    }
                    else
                    {
                        u.Size = -1;
                        u.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(u);

                    var x = cmd.CreateParameter();
                    x.ParameterName = "prm_enabled";
                    x.Direction = System.Data.ParameterDirection.Input;
                    x.DbType = System.Data.DbType.Boolean;
                    // The nullable flag keeps three states: true, false, or SQL NULL when no value
                    // is given.
                    if (prmEnabled.HasValue)
                    {
                        x.Value = prmEnabled.Value;
                    }
                    else
                    {
                        x.Size = -1;
                        x.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(x);

                    // return value parameter, this must be declared after the input parameters
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // Map return value (handle null -> default)
                    if (!(returnValueParameter.Value is System.DBNull))
                    {
                        // A NULL result from the upsert leaves 0 in place.
                        result = (System.Int32)returnValueParameter.Value;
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
        /// Token-less overload for inserting an external parameter lookup. Its seven inputs are
        /// forwarded, in order, to the token-taking overload together with a token that cancels
        /// after GetCommandTimeout.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> ExternalParametersLookupInsertAsync(System.Guid? prmParameterUid, System.String prmParameters, System.DateTime? prmExpirationUtc, System.Int32? prmProductId, System.String prmAuditAs, System.Int32? prmTotalUses, System.Int32? prmMaximumUses)
        {
            var effectiveTimeout = this.GetCommandTimeout();
            using (var cts = new System.Threading.CancellationTokenSource(effectiveTimeout))
            {
                return await this.ExternalParametersLookupInsertAsync(prmParameterUid, prmParameters, prmExpirationUtc, prmProductId, prmAuditAs, prmTotalUses, prmMaximumUses, cts.Token).ConfigureAwait(false);
            }
        }
    }
}
