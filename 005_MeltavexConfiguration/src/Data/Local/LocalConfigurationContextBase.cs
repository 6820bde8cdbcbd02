/*
 * Wraps PostgreSQL functions in the shared_local schema as async methods on an Entity Framework
 * Core context, using raw Npgsql commands on the context's own connection instead of EF queries.
 * Every token-taking method follows one path: take the connection from the Database facade, open
 * it if it is closed, build a stored-procedure command with typed parameters, prepare and run it,
 * map either a scalar result parameter or each returned row, then close the connection only if
 * that call opened it. The generic base supplies the connection string and fallback defaults. The
 * derived class adds logging, a settable timeout and an output-style result binding. Every
 * overload without a token builds one from the command timeout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Meltavex.Configuration.Data.Local
{
    /// <summary>
    /// Binds the generic base to NpgsqlConnection, the only type the base's OnConfiguring accepts,
    /// and overrides its timeout and result-binding hooks. The command methods below read those
    /// hooks again on each call, so changing them takes effect on the next call.
    /// </summary>
    public class LocalConfigurationContextBase : LocalConfigurationContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Passes the connection string to the base unchanged. Nothing validates it here;
        /// OnConfiguring hands it to UseNpgsql later, and only when the options builder has no
        /// connection details of its own.
        /// </summary>
        public LocalConfigurationContextBase(System.String connectionString)
            : base(connectionString) { }

        /// <summary>
        /// Static, so one factory serves every instance of this context. It is read in
        /// OnConfiguring, which EF runs when a context first needs its options, so it must be
        /// assigned before then to affect a given instance. Null, the default, adds nothing.
        /// </summary>
        public static new ILoggerFactory LoggerFactory { get; set; } = null;
        /// <summary>
        /// Attaches the logger factory before calling the base. The base's test treats core options
        /// such as logging as neutral, so adding the factory first does not stop the stored
        /// connection string from being applied.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (LoggerFactory != null)
            {
                optionsBuilder.UseLoggerFactory(LoggerFactory);
            }
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Seconds used by GetCommandTimeout when neither this instance nor the Database facade
        /// holds a timeout. It is static and read on each call, so changing it also changes the
        /// timeout of instances that already exist, from their next call onward.
        /// </summary>
        public static new Int32 DefaultCommandTimeoutInSeconds { get; set; } = 30;
        /// <summary>
        /// Per-instance timeout, written only by the CommandTimeout setter. TimeSpan.Zero means
        /// unset, and GetCommandTimeout uses this field directly only when it is greater than zero.
        /// </summary>
        private TimeSpan _commandTimeout = TimeSpan.Zero;
        /// <summary>
        /// The getter reports the effective value from GetCommandTimeout, not the raw field. After
        /// zero is set, it reads back as the facade's seconds or the static default rather than as
        /// zero.
        /// </summary>
        public new TimeSpan CommandTimeout
        {
            get { return GetCommandTimeout(); }
            set
            {
                _commandTimeout = value;
                // The span is also pushed to the Database facade so that commands EF creates for
                // this context use it. The commands built in this file come from the raw
                // connection, and their CommandTimeout is never set here. For them the span acts
                // only through the cancellation token that the overloads without a token create.
                // Zero means unset: it clears the facade's value, so the default applies.
                if (_commandTimeout == TimeSpan.Zero)
                {
                    Database.SetCommandTimeout(null);
                }
                else
                {
                    Database.SetCommandTimeout(_commandTimeout);
                }
            }
        }
        /// <summary>
        /// Picks the first available source: a positive per-instance span, then the facade's
        /// seconds, then the static default. Example: with nothing set and the default at 30, the
        /// result is 30 seconds. With the facade at 60, it is 60. After CommandTimeout is set to 45
        /// seconds, it is 45, whatever the other two hold.
        /// </summary>
        protected override TimeSpan GetCommandTimeout()
        {
            if (_commandTimeout > TimeSpan.Zero)
                return _commandTimeout;
            // The facade returns whole seconds as an int?, and only a null from it falls through
            // to DefaultCommandTimeoutInSeconds.
            return TimeSpan.FromSeconds(Database.GetCommandTimeout() ?? DefaultCommandTimeoutInSeconds);
        }

        /// <summary>
        /// Makes every result parameter below an Output parameter instead of the base's
        /// ReturnValue. Npgsql fills Output parameters from the row a function returns, so the
        /// scalar methods can run ExecuteNonQueryAsync and then read the value from the parameter.
        /// </summary>
        protected override ParameterDirection ReturnValueParameterDirection => ParameterDirection.Output;

        /// <summary>
        /// Wraps the token-taking overload with a token that cancels once GetCommandTimeout's span
        /// has passed. The await sits inside the using block, so the source is disposed only after
        /// the inner call has finished.
        /// </summary>
        public new async Task<Int32> ConfigurationDefinitionsInsertOrUpdateAsync(System.String prmDefinitionName, System.String prmConfigurationType, System.String prmDescription, System.String prmContents, System.String prmEditedBy, System.Nullable<System.DateTime> prmUpdatedUtc, System.Nullable<System.DateTime> prmCreatedUtc)
        {
            // The timer starts here, not when the command executes. With the 30-second default, if
            // opening the connection takes 25 seconds, only 5 remain before the token cancels the
            // command.
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationDefinitionsInsertOrUpdateAsync(prmDefinitionName, prmConfigurationType, prmDescription, prmContents, prmEditedBy, prmUpdatedUtc, prmCreatedUtc, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_definitions_insert_or_update with seven inputs and
        /// returns the integer the function yields, or 0 when it yields NULL. Each input is built
        /// separately, with its name, direction, type and null handling set explicitly before it is
        /// added.
        /// </summary>
        public new async Task<Int32> ConfigurationDefinitionsInsertOrUpdateAsync(System.String prmDefinitionName, System.String prmConfigurationType, System.String prmDescription, System.String prmContents, System.String prmEditedBy, System.Nullable<System.DateTime> prmUpdatedUtc, System.Nullable<System.DateTime> prmCreatedUtc, CancellationToken cancellationToken)
        {
            // Stays 0 unless the result parameter comes back with a non-null value.
            var procResult = default(Int32);
            // Takes the connection EF holds for this context, so the function runs on the same
            // connection as EF's own queries. A connection from another provider makes the cast
            // yield null, and the call throws NotSupportedException before anything is opened.
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            // Records whether this call did the opening, so the finally block closes only what it
            // opened. A connection the caller had already opened stays open for the caller.
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                // OpenAsync receives no token, so cancellation does not interrupt the open. The
                // time spent opening still counts against a token made by the overload without
                // one.
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                // The command is disposed when this block exits, on success or on exception,
                // before the finally below runs.
                using (var cmd = connection.CreateCommand())
                {
                    // CommandText names a function in the shared_local schema rather than holding
                    // SQL text. Npgsql builds the call from this name and the parameters added
                    // below.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_definitions_insert_or_update";
                    // Text inputs are typed twice: DbType.String first, then NpgsqlDbType.Citext,
                    // which is set last and so decides the PostgreSQL type sent. Citext compares
                    // case-insensitively in PostgreSQL. A null string is sent as DBNull.Value with
                    // Size -1, while an empty string is sent as an empty value, not as NULL.
                    var _prmDefinitionName = cmd.CreateParameter();
                    _prmDefinitionName.ParameterName = "prm_definition_name";
                    _prmDefinitionName.Direction = ParameterDirection.Input;
                    _prmDefinitionName.DbType = DbType.String;
                    _prmDefinitionName.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDefinitionName != null) { _prmDefinitionName.Value = prmDefinitionName; }
                    else { _prmDefinitionName.Size = -1; _prmDefinitionName.Value = DBNull.Value; }
                    // Parameters are added in the order they are built, and the result parameter
                    // comes after all inputs.
                    cmd.Parameters.Add(_prmDefinitionName);
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    var _prmDescription = cmd.CreateParameter();
                    _prmDescription.ParameterName = "prm_description";
                    _prmDescription.Direction = ParameterDirection.Input;
                    _prmDescription.DbType = DbType.String;
                    _prmDescription.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDescription != null) { _prmDescription.Value = prmDescription; }
                    else { _prmDescription.Size = -1; _prmDescription.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmDescription);
                    var _prmContents = cmd.CreateParameter();
                    _prmContents.ParameterName = "prm_contents";
                    _prmContents.Direction = ParameterDirection.Input;
                    _prmContents.DbType = DbType.String;
                    _prmContents.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmContents != null) { _prmContents.Value = prmContents; }
                    else { _prmContents.Size = -1; _prmContents.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmContents);
                    var _prmEditedBy = cmd.CreateParameter();
                    _prmEditedBy.ParameterName = "prm_edited_by";
                    _prmEditedBy.Direction = ParameterDirection.Input;
                    _prmEditedBy.DbType = DbType.String;
                    _prmEditedBy.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmEditedBy != null) { _prmEditedBy.Value = prmEditedBy; }
                    else { _prmEditedBy.Size = -1; _prmEditedBy.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmEditedBy);
                    var _prmUpdatedUtc = cmd.CreateParameter();
                    _prmUpdatedUtc.ParameterName = "prm_updated_utc";
                    _prmUpdatedUtc.Direction = ParameterDirection.Input;
                    // Timestamps carry only DbType.DateTime and are passed exactly as given. This
                    // code neither converts them to UTC nor checks their Kind. A Nullable without
                    // a value is sent as NULL.
                    _prmUpdatedUtc.DbType = DbType.DateTime;
                    if (prmUpdatedUtc.HasValue) { _prmUpdatedUtc.Value = prmUpdatedUtc.Value; }
                    else { _prmUpdatedUtc.Size = -1; _prmUpdatedUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmUpdatedUtc);
                    var _prmCreatedUtc = cmd.CreateParameter();
                    _prmCreatedUtc.ParameterName = "prm_created_utc";
                    _prmCreatedUtc.Direction = ParameterDirection.Input;
                    _prmCreatedUtc.DbType = DbType.DateTime;
                    if (prmCreatedUtc.HasValue) { _prmCreatedUtc.Value = prmCreatedUtc.Value; }
                    else { _prmCreatedUtc.Size = -1; _prmCreatedUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmCreatedUtc);
                    // The result parameter has no name and is added after the inputs. Its
                    // direction comes from ReturnValueParameterDirection, which is Output here, so
                    // Npgsql fills it from the function's result instead of passing it as an
                    // argument.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    // Prepare needs an open connection and the full parameter list, which is why
                    // it comes after the open check and the last Parameters.Add.
                    cmd.Prepare();
                    // The token, from the caller or from the overload without one, can cancel
                    // execution. The resulting exception passes through the using and finally
                    // blocks, so the command is disposed and a connection this call opened is
                    // closed.
                    await cmd.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // Unboxing works only on a boxed Int32; a function yielding another numeric
                    // type would make the cast throw InvalidCastException. Example: a returned 1
                    // gives 1, while a returned NULL leaves procResult at 0.
                    if (returnValueParameter.Value is not DBNull)
                    {
                        procResult = (Int32)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                // Runs on success and on failure alike. With pooling on, Close hands the physical
                // connection back to the pool.
                if (needClose)
                {
                    connection.Close();
                }
            }
            return procResult;
        }

        /// <summary>
        /// The token rule matches the other overloads: it cancels GetCommandTimeout's span after
        /// this line and covers both running the function and reading its rows.
        /// </summary>
        public new async Task<IQueryable<ConfigurationDefinitionInfo>> ConfigurationDefinitionsSelectAsync(System.String prmDefinitionName, System.String prmConfigurationType, System.String prmDescription, System.String prmEditedBy, System.Nullable<System.DateTime> prmUpdatedUtc)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationDefinitionsSelectAsync(prmDefinitionName, prmConfigurationType, prmDescription, prmEditedBy, prmUpdatedUtc, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_definitions_select with five filter arguments and turns
        /// each returned row into a ConfigurationDefinitionInfo. Null arguments reach the function
        /// as SQL NULL, and what a NULL filter selects is up to the function.
        /// </summary>
        public new async Task<IQueryable<ConfigurationDefinitionInfo>> ConfigurationDefinitionsSelectAsync(System.String prmDefinitionName, System.String prmConfigurationType, System.String prmDescription, System.String prmEditedBy, System.Nullable<System.DateTime> prmUpdatedUtc, CancellationToken cancellationToken)
        {
            // All rows are gathered into this list before the method returns, so the full result
            // is held in memory. A function that returns no rows gives an empty list, not null.
            List<ConfigurationDefinitionInfo> procResults = new List<ConfigurationDefinitionInfo>();
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            // Same ownership rule as the insert method: only a connection opened by this call is
            // closed by it.
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_definitions_select";
                    var _prmDefinitionName = cmd.CreateParameter();
                    _prmDefinitionName.ParameterName = "prm_definition_name";
                    _prmDefinitionName.Direction = ParameterDirection.Input;
                    _prmDefinitionName.DbType = DbType.String;
                    // Like the insert method, each text filter goes out as citext, and a null
                    // filter goes out as NULL with Size -1.
                    _prmDefinitionName.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDefinitionName != null) { _prmDefinitionName.Value = prmDefinitionName; }
                    else { _prmDefinitionName.Size = -1; _prmDefinitionName.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmDefinitionName);
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    var _prmDescription = cmd.CreateParameter();
                    _prmDescription.ParameterName = "prm_description";
                    _prmDescription.Direction = ParameterDirection.Input;
                    _prmDescription.DbType = DbType.String;
                    _prmDescription.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDescription != null) { _prmDescription.Value = prmDescription; }
                    else { _prmDescription.Size = -1; _prmDescription.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmDescription);
                    var _prmEditedBy = cmd.CreateParameter();
                    _prmEditedBy.ParameterName = "prm_edited_by";
                    _prmEditedBy.Direction = ParameterDirection.Input;
                    _prmEditedBy.DbType = DbType.String;
                    _prmEditedBy.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmEditedBy != null) { _prmEditedBy.Value = prmEditedBy; }
                    else { _prmEditedBy.Size = -1; _prmEditedBy.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmEditedBy);
                    var _prmUpdatedUtc = cmd.CreateParameter();
                    _prmUpdatedUtc.ParameterName = "prm_updated_utc";
                    _prmUpdatedUtc.Direction = ParameterDirection.Input;
                    // The single timestamp filter is sent as the caller's DateTime, unconverted,
                    // or as NULL when it has no value.
                    _prmUpdatedUtc.DbType = DbType.DateTime;
                    if (prmUpdatedUtc.HasValue) { _prmUpdatedUtc.Value = prmUpdatedUtc.Value; }
                    else { _prmUpdatedUtc.Size = -1; _prmUpdatedUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmUpdatedUtc);
                    // No result parameter is added: this function's output comes back as rows
                    // through a data reader, not through a bound parameter.
                    cmd.Prepare();
                    // The reader is disposed before the finally closes the connection, so no open
                    // reader is left on a connection being closed.
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        // ReadAsync also takes the token, so cancellation can stop the loop
                        // between rows. The rows read so far are dropped along with the list when
                        // that happens.
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            // A fresh object is made for each row, so the list never shares
                            // instances between rows.
                            var procResult = new ConfigurationDefinitionInfo();
                            // Columns are found by name on each row, so their order in the result
                            // does not matter, but a missing name makes GetOrdinal throw. The name
                            // and type columns are tested with IsDBNull, and NULL maps to null.
                            procResult.DefinitionName = reader.IsDBNull(reader.GetOrdinal("definition_name")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("definition_name"));
                            procResult.ConfigurationType = reader.IsDBNull(reader.GetOrdinal("configuration_type")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("configuration_type"));
                            // The same NULL rule in a second form: the value is fetched once and
                            // compared with DBNull.Value, which avoids a second lookup.
                            var _procResult_Description = reader.GetValue(reader.GetOrdinal("description"));
                            procResult.Description = (_procResult_Description == DBNull.Value) ? null : (System.String)_procResult_Description;
                            var _procResult_Contents = reader.GetValue(reader.GetOrdinal("contents"));
                            procResult.Contents = (_procResult_Contents == DBNull.Value) ? null : (System.String)_procResult_Contents;
                            var _procResult_EditedBy = reader.GetValue(reader.GetOrdinal("edited_by"));
                            procResult.EditedBy = (_procResult_EditedBy == DBNull.Value) ? null : (System.String)_procResult_EditedBy;
                            // The created and updated times are unboxed without a NULL test, so a
                            // NULL in either column throws InvalidCastException and ends the whole
                            // call.
                            procResult.CreatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("created_utc"));
                            procResult.UpdatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("updated_utc"));
                            procResults.Add(procResult);
                        }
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
            // AsQueryable wraps the in-memory list, so any LINQ a caller adds runs in process
            // against these rows, not as SQL.
            return procResults.AsQueryable();
        }

        /// <summary>
        /// Takes its token from the command timeout, like the other overloads.
        /// </summary>
        public new async Task<System.DateTime> ConfigurationDefinitionsSelectLastUpdateAsync()
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationDefinitionsSelectLastUpdateAsync(cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_definitions_select_last_update, which takes no
        /// arguments, and returns the timestamp it yields. A NULL result comes back as
        /// default(DateTime), that is DateTime.MinValue, rather than as null.
        /// </summary>
        public new async Task<System.DateTime> ConfigurationDefinitionsSelectLastUpdateAsync(CancellationToken cancellationToken)
        {
            var procResult = default(System.DateTime);
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            // If the connection was closed on entry, this call opens it and is also the one that
            // closes it.
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_definitions_select_last_update";
                    // The result parameter is the only parameter. It is typed DateTime and bound
                    // with ReturnValueParameterDirection, which is Output in this class.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.DateTime;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    cmd.Prepare();
                    // The scalar is read from the parameter after this call, not from a reader.
                    await cmd.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    if (returnValueParameter.Value is not DBNull)
                    {
                        // Unboxes to DateTime, and a value of any other type would throw
                        // InvalidCastException. The value's Kind is whatever Npgsql produces,
                        // since nothing here adjusts it.
                        procResult = (DateTime)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    // Closes only when this call opened the connection. A connection that was open
                    // on entry keeps serving the caller afterwards.
                    connection.Close();
                }
            }
            return procResult;
        }

        /// <summary>
        /// Takes its token from the command timeout, as elsewhere. The token bounds the single
        /// function call.
        /// </summary>
        public new async Task<Int32> ConfigurationDefinitionsSetLastUpdateAsync(System.Nullable<System.DateTime> prmLastSync)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationDefinitionsSetLastUpdateAsync(prmLastSync, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_definitions_set_last_update with one timestamp and
        /// returns the function's integer, or 0 on NULL. Passing null sends SQL NULL, and the
        /// effect of that is left to the function.
        /// </summary>
        public new async Task<Int32> ConfigurationDefinitionsSetLastUpdateAsync(System.Nullable<System.DateTime> prmLastSync, CancellationToken cancellationToken)
        {
            var procResult = default(Int32);
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            // A connection that is in any state other than Open is opened here, and this call then
            // owns closing it.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_definitions_set_last_update";
                    var _prmLastSync = cmd.CreateParameter();
                    _prmLastSync.ParameterName = "prm_last_sync";
                    _prmLastSync.Direction = ParameterDirection.Input;
                    // The timestamp goes out under DbType.DateTime only, exactly as the caller
                    // gave it, with no UTC conversion here.
                    _prmLastSync.DbType = DbType.DateTime;
                    if (prmLastSync.HasValue) { _prmLastSync.Value = prmLastSync.Value; }
                    else { _prmLastSync.Size = -1; _prmLastSync.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmLastSync);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    // Size -1 on the result parameter matches how the null inputs are marked.
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // A NULL output and a returned 0 both reach the caller as 0.
                    if (returnValueParameter.Value is not DBNull)
                    {
                        procResult = (Int32)returnValueParameter.Value;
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
            return procResult;
        }

        /// <summary>
        /// Takes its token from the command timeout. To give a longer upsert more time, set
        /// CommandTimeout or the static default before calling.
        /// </summary>
        public new async Task<Int32> ConfigurationInsertOrUpdateAsync(System.Nullable<System.Guid> prmConfigurationId, System.String prmDefinitionName, System.String prmConfigurationType, System.String prmApplication, System.String prmProduct, System.Nullable<System.Guid> prmSystemId, System.String prmParameterData, System.Nullable<System.Boolean> prmIsEditLocal, System.Nullable<System.DateTime> prmExpirationUtc, System.Nullable<System.DateTime> prmUpdatedUtc)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationInsertOrUpdateAsync(prmConfigurationId, prmDefinitionName, prmConfigurationType, prmApplication, prmProduct, prmSystemId, prmParameterData, prmIsEditLocal, prmExpirationUtc, prmUpdatedUtc, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_insert_or_update with ten inputs of Guid, text, Boolean
        /// and timestamp types, and returns the function's integer, or 0 when it yields NULL.
        /// </summary>
        public new async Task<Int32> ConfigurationInsertOrUpdateAsync(System.Nullable<System.Guid> prmConfigurationId, System.String prmDefinitionName, System.String prmConfigurationType, System.String prmApplication, System.String prmProduct, System.Nullable<System.Guid> prmSystemId, System.String prmParameterData, System.Nullable<System.Boolean> prmIsEditLocal, System.Nullable<System.DateTime> prmExpirationUtc, System.Nullable<System.DateTime> prmUpdatedUtc, CancellationToken cancellationToken)
        {
            var procResult = default(Int32);
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_insert_or_update";
                    // Guid inputs use DbType.Guid with no Npgsql-specific override. A Guid?
                    // without a value is sent as NULL, and any other value is sent as given.
                    var _prmConfigurationId = cmd.CreateParameter();
                    _prmConfigurationId.ParameterName = "prm_configuration_id";
                    _prmConfigurationId.Direction = ParameterDirection.Input;
                    _prmConfigurationId.DbType = DbType.Guid;
                    if (prmConfigurationId.HasValue) { _prmConfigurationId.Value = prmConfigurationId.Value; }
                    else { _prmConfigurationId.Size = -1; _prmConfigurationId.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationId);
                    var _prmDefinitionName = cmd.CreateParameter();
                    _prmDefinitionName.ParameterName = "prm_definition_name";
                    _prmDefinitionName.Direction = ParameterDirection.Input;
                    _prmDefinitionName.DbType = DbType.String;
                    _prmDefinitionName.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDefinitionName != null) { _prmDefinitionName.Value = prmDefinitionName; }
                    else { _prmDefinitionName.Size = -1; _prmDefinitionName.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmDefinitionName);
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    var _prmApplication = cmd.CreateParameter();
                    _prmApplication.ParameterName = "prm_application";
                    _prmApplication.Direction = ParameterDirection.Input;
                    _prmApplication.DbType = DbType.String;
                    _prmApplication.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmApplication != null) { _prmApplication.Value = prmApplication; }
                    else { _prmApplication.Size = -1; _prmApplication.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmApplication);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    var _prmSystemId = cmd.CreateParameter();
                    _prmSystemId.ParameterName = "prm_system_id";
                    _prmSystemId.Direction = ParameterDirection.Input;
                    _prmSystemId.DbType = DbType.Guid;
                    if (prmSystemId.HasValue) { _prmSystemId.Value = prmSystemId.Value; }
                    else { _prmSystemId.Size = -1; _prmSystemId.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmSystemId);
                    // The parameter data is sent as citext like the other text inputs; this code
                    // passes its contents through without parsing them.
                    var _prmParameterData = cmd.CreateParameter();
                    _prmParameterData.ParameterName = "prm_parameter_data";
                    _prmParameterData.Direction = ParameterDirection.Input;
                    _prmParameterData.DbType = DbType.String;
                    _prmParameterData.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmParameterData != null) { _prmParameterData.Value = prmParameterData; }
                    else { _prmParameterData.Size = -1; _prmParameterData.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmParameterData);
                    // Booleans use DbType.Boolean, and null maps to NULL, so the function can
                    // receive true, false or NULL.
                    var _prmIsEditLocal = cmd.CreateParameter();
                    _prmIsEditLocal.ParameterName = "prm_is_edit_local";
                    _prmIsEditLocal.Direction = ParameterDirection.Input;
                    _prmIsEditLocal.DbType = DbType.Boolean;
                    if (prmIsEditLocal.HasValue) { _prmIsEditLocal.Value = prmIsEditLocal.Value; }
                    else { _prmIsEditLocal.Size = -1; _prmIsEditLocal.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmIsEditLocal);
                    var _prmExpirationUtc = cmd.CreateParameter();
                    _prmExpirationUtc.ParameterName = "prm_expiration_utc";
                    _prmExpirationUtc.Direction = ParameterDirection.Input;
                    _prmExpirationUtc.DbType = DbType.DateTime;
                    // The expiration and update times are sent as given, each becoming NULL when
                    // the Nullable has no value.
                    if (prmExpirationUtc.HasValue) { _prmExpirationUtc.Value = prmExpirationUtc.Value; }
                    else { _prmExpirationUtc.Size = -1; _prmExpirationUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmExpirationUtc);
                    var _prmUpdatedUtc = cmd.CreateParameter();
                    _prmUpdatedUtc.ParameterName = "prm_updated_utc";
                    _prmUpdatedUtc.Direction = ParameterDirection.Input;
                    _prmUpdatedUtc.DbType = DbType.DateTime;
                    if (prmUpdatedUtc.HasValue) { _prmUpdatedUtc.Value = prmUpdatedUtc.Value; }
                    else { _prmUpdatedUtc.Size = -1; _prmUpdatedUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmUpdatedUtc);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    // Prepared only after all eleven parameters, the ten inputs plus the result,
                    // have been added.
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // Same unboxing as the other integer methods: only a boxed Int32 casts, and
                    // NULL keeps 0.
                    if (returnValueParameter.Value is not DBNull)
                    {
                        procResult = (Int32)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                // The connection is closed here only if it was opened above; an exception from
                // execution still reaches this point first.
                if (needClose)
                {
                    connection.Close();
                }
            }
            return procResult;
        }

        /// <summary>
        /// The token comes from GetCommandTimeout, and its timer starts before the connection is
        /// opened.
        /// </summary>
        public new async Task<Int32> ConfigurationReceiptsUpdateLocalReceiptAsync(System.String prmConfigurationType, System.String prmScope, System.Nullable<System.Guid> prmConfigurationUid, System.Nullable<System.DateTime> prmUpdatedUtc)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationReceiptsUpdateLocalReceiptAsync(prmConfigurationType, prmScope, prmConfigurationUid, prmUpdatedUtc, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_receipts_update_local_receipts with a type, a scope, a
        /// Guid and a timestamp, and returns the function's integer, or 0 when it yields NULL.
        /// </summary>
        public new async Task<Int32> ConfigurationReceiptsUpdateLocalReceiptAsync(System.String prmConfigurationType, System.String prmScope, System.Nullable<System.Guid> prmConfigurationUid, System.Nullable<System.DateTime> prmUpdatedUtc, CancellationToken cancellationToken)
        {
            var procResult = default(Int32);
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_receipts_update_local_receipts";
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    // The scope is sent as citext, so comparing it with citext values in the
                    // database is case-insensitive.
                    var _prmScope = cmd.CreateParameter();
                    _prmScope.ParameterName = "prm_scope";
                    _prmScope.Direction = ParameterDirection.Input;
                    _prmScope.DbType = DbType.String;
                    _prmScope.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmScope != null) { _prmScope.Value = prmScope; }
                    else { _prmScope.Size = -1; _prmScope.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmScope);
                    // A Guid? without a value goes out as NULL; the function decides what that
                    // means.
                    var _prmConfigurationUid = cmd.CreateParameter();
                    _prmConfigurationUid.ParameterName = "prm_configuration_uid";
                    _prmConfigurationUid.Direction = ParameterDirection.Input;
                    _prmConfigurationUid.DbType = DbType.Guid;
                    if (prmConfigurationUid.HasValue) { _prmConfigurationUid.Value = prmConfigurationUid.Value; }
                    else { _prmConfigurationUid.Size = -1; _prmConfigurationUid.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationUid);
                    var _prmUpdatedUtc = cmd.CreateParameter();
                    _prmUpdatedUtc.ParameterName = "prm_updated_utc";
                    _prmUpdatedUtc.Direction = ParameterDirection.Input;
                    _prmUpdatedUtc.DbType = DbType.DateTime;
                    if (prmUpdatedUtc.HasValue) { _prmUpdatedUtc.Value = prmUpdatedUtc.Value; }
                    else { _prmUpdatedUtc.Size = -1; _prmUpdatedUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmUpdatedUtc);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // The integer reaches the caller only when the output is non-null; otherwise
                    // the method returns 0.
                    if (returnValueParameter.Value is not DBNull)
                    {
                        procResult = (Int32)returnValueParameter.Value;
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
            return procResult;
        }

        /// <summary>
        /// As in the other overloads, this token cancels once GetCommandTimeout's span has elapsed.
        /// </summary>
        public new async Task<Int32> ConfigurationRetrievalInsertOrUpdateAsync(System.String prmConfigurationType, System.String prmApplication, System.String prmProduct, System.Nullable<System.DateTime> prmLastRemoteRetrievalUtc)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationRetrievalInsertOrUpdateAsync(prmConfigurationType, prmApplication, prmProduct, prmLastRemoteRetrievalUtc, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_retrieval_insert_or_update with a type, an application,
        /// a product and a retrieval timestamp, and returns the function's integer, or 0 on NULL.
        /// </summary>
        public new async Task<Int32> ConfigurationRetrievalInsertOrUpdateAsync(System.String prmConfigurationType, System.String prmApplication, System.String prmProduct, System.Nullable<System.DateTime> prmLastRemoteRetrievalUtc, CancellationToken cancellationToken)
        {
            var procResult = default(Int32);
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_retrieval_insert_or_update";
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    var _prmApplication = cmd.CreateParameter();
                    _prmApplication.ParameterName = "prm_application";
                    _prmApplication.Direction = ParameterDirection.Input;
                    _prmApplication.DbType = DbType.String;
                    _prmApplication.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmApplication != null) { _prmApplication.Value = prmApplication; }
                    else { _prmApplication.Size = -1; _prmApplication.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmApplication);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    // The retrieval time is passed as the caller's DateTime, unconverted; null
                    // sends NULL.
                    var _prmLastRemoteRetrievalUtc = cmd.CreateParameter();
                    _prmLastRemoteRetrievalUtc.ParameterName = "prm_last_remote_retrieval_utc";
                    _prmLastRemoteRetrievalUtc.Direction = ParameterDirection.Input;
                    _prmLastRemoteRetrievalUtc.DbType = DbType.DateTime;
                    if (prmLastRemoteRetrievalUtc.HasValue) { _prmLastRemoteRetrievalUtc.Value = prmLastRemoteRetrievalUtc.Value; }
                    else { _prmLastRemoteRetrievalUtc.Size = -1; _prmLastRemoteRetrievalUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmLastRemoteRetrievalUtc);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // Same unboxing as the other integer methods: only a boxed Int32 casts, and
                    // NULL keeps 0.
                    if (returnValueParameter.Value is not DBNull)
                    {
                        procResult = (Int32)returnValueParameter.Value;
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
            return procResult;
        }

        /// <summary>
        /// Takes its token from the command timeout. The token also covers reading every returned
        /// row.
        /// </summary>
        public new async Task<IQueryable<ConfigurationRetrievalSelectDistinctConfigurationTypeResult>> ConfigurationRetrievalSelectDistinctApplicationAsync(System.String prmConfigurationType, System.String prmProduct)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationRetrievalSelectDistinctApplicationAsync(prmConfigurationType, prmProduct, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_retrieval_select_distinct_application with a type and a
        /// product, and returns one result object per row, whose ReturnValue holds that row's first
        /// column. It uses the same result type as the configuration-type variant below.
        /// </summary>
        public new async Task<IQueryable<ConfigurationRetrievalSelectDistinctConfigurationTypeResult>> ConfigurationRetrievalSelectDistinctApplicationAsync(System.String prmConfigurationType, System.String prmProduct, CancellationToken cancellationToken)
        {
            List<ConfigurationRetrievalSelectDistinctConfigurationTypeResult> procResults = new List<ConfigurationRetrievalSelectDistinctConfigurationTypeResult>();
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_retrieval_select_distinct_application";
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    // There is no result parameter here: values come back as rows.
                    cmd.Prepare();
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            var procResult = new ConfigurationRetrievalSelectDistinctConfigurationTypeResult();
                            // Reads column 0 by position, not by name, so only the first column of
                            // each row is kept. It must be text or NULL for the string cast to
                            // succeed.
                            var _procResult_ReturnValue = reader.GetValue(0);
                            procResult.ReturnValue = (_procResult_ReturnValue == DBNull.Value) ? null : (System.String)_procResult_ReturnValue;
                            // Rows are added in the order the reader returns them. This code does
                            // not remove duplicates or sort.
                            procResults.Add(procResult);
                        }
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
            return procResults.AsQueryable();
        }

        /// <summary>
        /// The token comes from the command timeout, as in the application variant above.
        /// </summary>
        public new async Task<IQueryable<ConfigurationRetrievalSelectDistinctConfigurationTypeResult>> ConfigurationRetrievalSelectDistinctConfigurationTypeAsync(System.String prmApplication, System.String prmProduct)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationRetrievalSelectDistinctConfigurationTypeAsync(prmApplication, prmProduct, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_retrieval_select_distinct_configuration_type with an
        /// application and a product. The mapping matches the application variant: one string per
        /// row, taken from column 0.
        /// </summary>
        public new async Task<IQueryable<ConfigurationRetrievalSelectDistinctConfigurationTypeResult>> ConfigurationRetrievalSelectDistinctConfigurationTypeAsync(System.String prmApplication, System.String prmProduct, CancellationToken cancellationToken)
        {
            List<ConfigurationRetrievalSelectDistinctConfigurationTypeResult> procResults = new List<ConfigurationRetrievalSelectDistinctConfigurationTypeResult>();
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_retrieval_select_distinct_configuration_type";
                    var _prmApplication = cmd.CreateParameter();
                    _prmApplication.ParameterName = "prm_application";
                    _prmApplication.Direction = ParameterDirection.Input;
                    _prmApplication.DbType = DbType.String;
                    _prmApplication.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmApplication != null) { _prmApplication.Value = prmApplication; }
                    else { _prmApplication.Size = -1; _prmApplication.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmApplication);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    cmd.Prepare();
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            var procResult = new ConfigurationRetrievalSelectDistinctConfigurationTypeResult();
                            // Another positional read: a result with more than one column keeps
                            // only its first.
                            var _procResult_ReturnValue = reader.GetValue(0);
                            procResult.ReturnValue = (_procResult_ReturnValue == DBNull.Value) ? null : (System.String)_procResult_ReturnValue;
                            procResults.Add(procResult);
                        }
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
            return procResults.AsQueryable();
        }

        /// <summary>
        /// Takes its token from GetCommandTimeout, like every overload without a token.
        /// </summary>
        public new async Task<Int32> ConfigurationRetrievalUpdateLocalRetrievalAsync(System.String prmConfigurationType, System.String prmApplication, System.String prmProduct)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationRetrievalUpdateLocalRetrievalAsync(prmConfigurationType, prmApplication, prmProduct, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_retrieval_update_local_retrieval with a type, an
        /// application and a product, and returns its integer, or 0 on NULL. Unlike the retrieval
        /// insert-or-update call, it sends no timestamp.
        /// </summary>
        public new async Task<Int32> ConfigurationRetrievalUpdateLocalRetrievalAsync(System.String prmConfigurationType, System.String prmApplication, System.String prmProduct, CancellationToken cancellationToken)
        {
            var procResult = default(Int32);
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_retrieval_update_local_retrieval";
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    var _prmApplication = cmd.CreateParameter();
                    _prmApplication.ParameterName = "prm_application";
                    _prmApplication.Direction = ParameterDirection.Input;
                    _prmApplication.DbType = DbType.String;
                    _prmApplication.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmApplication != null) { _prmApplication.Value = prmApplication; }
                    else { _prmApplication.Size = -1; _prmApplication.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmApplication);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // A NULL output keeps procResult at 0; any other value has to be a boxed
                    // Int32.
                    if (returnValueParameter.Value is not DBNull)
                    {
                        procResult = (Int32)returnValueParameter.Value;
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
            return procResult;
        }

        /// <summary>
        /// The token comes from the command timeout and must cover both executing the query and
        /// reading every row.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectAsync(System.String prmDefinitionName, System.String prmConfigurationTypes, System.String prmApplication, System.String prmProduct, System.String prmDescription, System.String prmEditedBy, System.Nullable<System.Boolean> prmIsEditLocal, System.Nullable<System.Boolean> prmIsExpired, System.Nullable<System.DateTime> prmUpdatedSinceUtc, System.String prmListDelimiter)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationSelectAsync(prmDefinitionName, prmConfigurationTypes, prmApplication, prmProduct, prmDescription, prmEditedBy, prmIsEditLocal, prmIsExpired, prmUpdatedSinceUtc, prmListDelimiter, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_select with ten filter arguments and maps each row to a
        /// ConfigurationInfo from fifteen columns. Every filter may be null, which sends SQL NULL,
        /// and how each NULL filter is handled is up to the function.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectAsync(System.String prmDefinitionName, System.String prmConfigurationTypes, System.String prmApplication, System.String prmProduct, System.String prmDescription, System.String prmEditedBy, System.Nullable<System.Boolean> prmIsEditLocal, System.Nullable<System.Boolean> prmIsExpired, System.Nullable<System.DateTime> prmUpdatedSinceUtc, System.String prmListDelimiter, CancellationToken cancellationToken)
        {
            List<ConfigurationInfo> procResults = new List<ConfigurationInfo>();
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_select";
                    var _prmDefinitionName = cmd.CreateParameter();
                    _prmDefinitionName.ParameterName = "prm_definition_name";
                    _prmDefinitionName.Direction = ParameterDirection.Input;
                    _prmDefinitionName.DbType = DbType.String;
                    _prmDefinitionName.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDefinitionName != null) { _prmDefinitionName.Value = prmDefinitionName; }
                    else { _prmDefinitionName.Size = -1; _prmDefinitionName.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmDefinitionName);
                    // The configuration types are sent whole, as one citext value, together with
                    // prm_list_delimiter. This code neither splits nor joins them, so the caller
                    // supplies the string already delimited.
                    var _prmConfigurationTypes = cmd.CreateParameter();
                    _prmConfigurationTypes.ParameterName = "prm_configuration_types";
                    _prmConfigurationTypes.Direction = ParameterDirection.Input;
                    _prmConfigurationTypes.DbType = DbType.String;
                    _prmConfigurationTypes.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationTypes != null) { _prmConfigurationTypes.Value = prmConfigurationTypes; }
                    else { _prmConfigurationTypes.Size = -1; _prmConfigurationTypes.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationTypes);
                    var _prmApplication = cmd.CreateParameter();
                    _prmApplication.ParameterName = "prm_application";
                    _prmApplication.Direction = ParameterDirection.Input;
                    _prmApplication.DbType = DbType.String;
                    _prmApplication.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmApplication != null) { _prmApplication.Value = prmApplication; }
                    else { _prmApplication.Size = -1; _prmApplication.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmApplication);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    var _prmDescription = cmd.CreateParameter();
                    _prmDescription.ParameterName = "prm_description";
                    _prmDescription.Direction = ParameterDirection.Input;
                    _prmDescription.DbType = DbType.String;
                    _prmDescription.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDescription != null) { _prmDescription.Value = prmDescription; }
                    else { _prmDescription.Size = -1; _prmDescription.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmDescription);
                    var _prmEditedBy = cmd.CreateParameter();
                    _prmEditedBy.ParameterName = "prm_edited_by";
                    _prmEditedBy.Direction = ParameterDirection.Input;
                    _prmEditedBy.DbType = DbType.String;
                    _prmEditedBy.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmEditedBy != null) { _prmEditedBy.Value = prmEditedBy; }
                    else { _prmEditedBy.Size = -1; _prmEditedBy.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmEditedBy);
                    var _prmIsEditLocal = cmd.CreateParameter();
                    _prmIsEditLocal.ParameterName = "prm_is_edit_local";
                    _prmIsEditLocal.Direction = ParameterDirection.Input;
                    _prmIsEditLocal.DbType = DbType.Boolean;
                    if (prmIsEditLocal.HasValue) { _prmIsEditLocal.Value = prmIsEditLocal.Value; }
                    else { _prmIsEditLocal.Size = -1; _prmIsEditLocal.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmIsEditLocal);
                    var _prmIsExpired = cmd.CreateParameter();
                    _prmIsExpired.ParameterName = "prm_is_expired";
                    _prmIsExpired.Direction = ParameterDirection.Input;
                    _prmIsExpired.DbType = DbType.Boolean;
                    if (prmIsExpired.HasValue) { _prmIsExpired.Value = prmIsExpired.Value; }
                    else { _prmIsExpired.Size = -1; _prmIsExpired.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmIsExpired);
                    var _prmUpdatedSinceUtc = cmd.CreateParameter();
                    _prmUpdatedSinceUtc.ParameterName = "prm_updated_since_utc";
                    _prmUpdatedSinceUtc.Direction = ParameterDirection.Input;
                    _prmUpdatedSinceUtc.DbType = DbType.DateTime;
                    if (prmUpdatedSinceUtc.HasValue) { _prmUpdatedSinceUtc.Value = prmUpdatedSinceUtc.Value; }
                    else { _prmUpdatedSinceUtc.Size = -1; _prmUpdatedSinceUtc.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmUpdatedSinceUtc);
                    // The delimiter is an ordinary text argument, and null sends NULL.
                    var _prmListDelimiter = cmd.CreateParameter();
                    _prmListDelimiter.ParameterName = "prm_list_delimiter";
                    _prmListDelimiter.Direction = ParameterDirection.Input;
                    _prmListDelimiter.DbType = DbType.String;
                    _prmListDelimiter.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmListDelimiter != null) { _prmListDelimiter.Value = prmListDelimiter; }
                    else { _prmListDelimiter.Size = -1; _prmListDelimiter.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmListDelimiter);
                    // Prepared once all ten inputs are present; no result parameter is needed
                    // because rows carry the output.
                    cmd.Prepare();
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            var procResult = new ConfigurationInfo();
                            // The identifier is unboxed straight to Guid with no NULL test, so a
                            // NULL configuration_id throws InvalidCastException and ends the call.
                            procResult.ConfigurationID = (Guid)reader.GetValue(reader.GetOrdinal("configuration_id"));
                            procResult.DefinitionName = reader.IsDBNull(reader.GetOrdinal("definition_name")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("definition_name"));
                            procResult.ConfigurationType = reader.IsDBNull(reader.GetOrdinal("configuration_type")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("configuration_type"));
                            var _procResult_Contents = reader.GetValue(reader.GetOrdinal("contents"));
                            procResult.Contents = (_procResult_Contents == DBNull.Value) ? null : (System.String)_procResult_Contents;
                            var _procResult_SystemID = reader.GetValue(reader.GetOrdinal("system_id"));
                            // Nullable<Guid> unboxes from a boxed Guid, so a non-null system_id
                            // maps to a value and a NULL maps to an empty Nullable.
                            procResult.SystemID = (_procResult_SystemID == DBNull.Value) ? new Nullable<Guid>() : (Nullable<Guid>)_procResult_SystemID;
                            var _procResult_ParameterData = reader.GetValue(reader.GetOrdinal("parameter_data"));
                            procResult.ParameterData = (_procResult_ParameterData == DBNull.Value) ? null : (System.String)_procResult_ParameterData;
                            var _procResult_Application = reader.GetValue(reader.GetOrdinal("application"));
                            procResult.Application = (_procResult_Application == DBNull.Value) ? null : (System.String)_procResult_Application;
                            var _procResult_Product = reader.GetValue(reader.GetOrdinal("product"));
                            procResult.Product = (_procResult_Product == DBNull.Value) ? null : (System.String)_procResult_Product;
                            var _procResult_Description = reader.GetValue(reader.GetOrdinal("description"));
                            procResult.Description = (_procResult_Description == DBNull.Value) ? null : (System.String)_procResult_Description;
                            var _procResult_EditedBy = reader.GetValue(reader.GetOrdinal("edited_by"));
                            procResult.EditedBy = (_procResult_EditedBy == DBNull.Value) ? null : (System.String)_procResult_EditedBy;
                            // As in the definitions query, both timestamps are cast without a NULL
                            // test.
                            procResult.CreatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("created_utc"));
                            procResult.UpdatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("updated_utc"));
                            var _procResult_ExpirationUTC = reader.GetValue(reader.GetOrdinal("expiration_utc"));
                            // Expiration may be NULL, and a NULL maps to an empty
                            // Nullable<DateTime>.
                            procResult.ExpirationUTC = (_procResult_ExpirationUTC == DBNull.Value) ? new Nullable<DateTime>() : (Nullable<DateTime>)_procResult_ExpirationUTC;
                            var _procResult_IsEditLocal = reader.GetValue(reader.GetOrdinal("is_edit_local"));
                            // Both flags keep three states: true, false, or null for a NULL
                            // column.
                            procResult.IsEditLocal = (_procResult_IsEditLocal == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsEditLocal;
                            var _procResult_IsExpired = reader.GetValue(reader.GetOrdinal("is_expired"));
                            procResult.IsExpired = (_procResult_IsExpired == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsExpired;
                            procResults.Add(procResult);
                        }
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
            // The caller receives the buffered rows; LINQ applied to them runs in memory.
            return procResults.AsQueryable();
        }

        /// <summary>
        /// The token comes from the command timeout, as in the other query overloads.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectByUIDsAsync(System.String prmConfigurationUids, System.String prmListDelimiter)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationSelectByUIDsAsync(prmConfigurationUids, prmListDelimiter, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_select_by_uids and maps the rows exactly as
        /// ConfigurationSelectAsync does, fifteen columns into a ConfigurationInfo.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectByUIDsAsync(System.String prmConfigurationUids, System.String prmListDelimiter, CancellationToken cancellationToken)
        {
            List<ConfigurationInfo> procResults = new List<ConfigurationInfo>();
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_select_by_uids";
                    // The identifiers go out as one citext string together with the delimiter, not
                    // as a uuid array. Nothing here parses or checks them, so handling of each
                    // entry is left to the function.
                    var _prmConfigurationUids = cmd.CreateParameter();
                    _prmConfigurationUids.ParameterName = "prm_configuration_uids";
                    _prmConfigurationUids.Direction = ParameterDirection.Input;
                    _prmConfigurationUids.DbType = DbType.String;
                    _prmConfigurationUids.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationUids != null) { _prmConfigurationUids.Value = prmConfigurationUids; }
                    else { _prmConfigurationUids.Size = -1; _prmConfigurationUids.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationUids);
                    var _prmListDelimiter = cmd.CreateParameter();
                    _prmListDelimiter.ParameterName = "prm_list_delimiter";
                    _prmListDelimiter.Direction = ParameterDirection.Input;
                    _prmListDelimiter.DbType = DbType.String;
                    _prmListDelimiter.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmListDelimiter != null) { _prmListDelimiter.Value = prmListDelimiter; }
                    else { _prmListDelimiter.Size = -1; _prmListDelimiter.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmListDelimiter);
                    cmd.Prepare();
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            var procResult = new ConfigurationInfo();
                            // The same NULL-intolerant Guid cast as in ConfigurationSelectAsync.
                            procResult.ConfigurationID = (Guid)reader.GetValue(reader.GetOrdinal("configuration_id"));
                            procResult.DefinitionName = reader.IsDBNull(reader.GetOrdinal("definition_name")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("definition_name"));
                            procResult.ConfigurationType = reader.IsDBNull(reader.GetOrdinal("configuration_type")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("configuration_type"));
                            var _procResult_Contents = reader.GetValue(reader.GetOrdinal("contents"));
                            procResult.Contents = (_procResult_Contents == DBNull.Value) ? null : (System.String)_procResult_Contents;
                            var _procResult_SystemID = reader.GetValue(reader.GetOrdinal("system_id"));
                            procResult.SystemID = (_procResult_SystemID == DBNull.Value) ? new Nullable<Guid>() : (Nullable<Guid>)_procResult_SystemID;
                            var _procResult_ParameterData = reader.GetValue(reader.GetOrdinal("parameter_data"));
                            procResult.ParameterData = (_procResult_ParameterData == DBNull.Value) ? null : (System.String)_procResult_ParameterData;
                            var _procResult_Application = reader.GetValue(reader.GetOrdinal("application"));
                            procResult.Application = (_procResult_Application == DBNull.Value) ? null : (System.String)_procResult_Application;
                            var _procResult_Product = reader.GetValue(reader.GetOrdinal("product"));
                            procResult.Product = (_procResult_Product == DBNull.Value) ? null : (System.String)_procResult_Product;
                            var _procResult_Description = reader.GetValue(reader.GetOrdinal("description"));
                            procResult.Description = (_procResult_Description == DBNull.Value) ? null : (System.String)_procResult_Description;
                            var _procResult_EditedBy = reader.GetValue(reader.GetOrdinal("edited_by"));
                            procResult.EditedBy = (_procResult_EditedBy == DBNull.Value) ? null : (System.String)_procResult_EditedBy;
                            // Timestamps are cast directly here too, so a NULL in either column
                            // throws.
                            procResult.CreatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("created_utc"));
                            procResult.UpdatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("updated_utc"));
                            var _procResult_ExpirationUTC = reader.GetValue(reader.GetOrdinal("expiration_utc"));
                            procResult.ExpirationUTC = (_procResult_ExpirationUTC == DBNull.Value) ? new Nullable<DateTime>() : (Nullable<DateTime>)_procResult_ExpirationUTC;
                            var _procResult_IsEditLocal = reader.GetValue(reader.GetOrdinal("is_edit_local"));
                            procResult.IsEditLocal = (_procResult_IsEditLocal == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsEditLocal;
                            var _procResult_IsExpired = reader.GetValue(reader.GetOrdinal("is_expired"));
                            procResult.IsExpired = (_procResult_IsExpired == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsExpired;
                            procResults.Add(procResult);
                        }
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
            // An empty match gives an empty queryable, not null.
            return procResults.AsQueryable();
        }

        /// <summary>
        /// The token comes from GetCommandTimeout; raise CommandTimeout before calling if this
        /// query needs longer.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectDistinctAsync(System.String prmConfigurationType, System.String prmApplication, System.String prmProduct, System.Nullable<System.Guid> prmSiteUid)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationSelectDistinctAsync(prmConfigurationType, prmApplication, prmProduct, prmSiteUid, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_select_distinct with a type, an application, a product
        /// and a site Guid, then maps each row the same way as the other configuration queries.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectDistinctAsync(System.String prmConfigurationType, System.String prmApplication, System.String prmProduct, System.Nullable<System.Guid> prmSiteUid, CancellationToken cancellationToken)
        {
            List<ConfigurationInfo> procResults = new List<ConfigurationInfo>();
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_select_distinct";
                    var _prmConfigurationType = cmd.CreateParameter();
                    _prmConfigurationType.ParameterName = "prm_configuration_type";
                    _prmConfigurationType.Direction = ParameterDirection.Input;
                    _prmConfigurationType.DbType = DbType.String;
                    _prmConfigurationType.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationType != null) { _prmConfigurationType.Value = prmConfigurationType; }
                    else { _prmConfigurationType.Size = -1; _prmConfigurationType.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationType);
                    var _prmApplication = cmd.CreateParameter();
                    _prmApplication.ParameterName = "prm_application";
                    _prmApplication.Direction = ParameterDirection.Input;
                    _prmApplication.DbType = DbType.String;
                    _prmApplication.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmApplication != null) { _prmApplication.Value = prmApplication; }
                    else { _prmApplication.Size = -1; _prmApplication.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmApplication);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    // The site identifier is the only Guid filter here; a Guid? without a value
                    // sends NULL.
                    var _prmSiteUid = cmd.CreateParameter();
                    _prmSiteUid.ParameterName = "prm_site_uid";
                    _prmSiteUid.Direction = ParameterDirection.Input;
                    _prmSiteUid.DbType = DbType.Guid;
                    if (prmSiteUid.HasValue) { _prmSiteUid.Value = prmSiteUid.Value; }
                    else { _prmSiteUid.Size = -1; _prmSiteUid.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmSiteUid);
                    cmd.Prepare();
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            var procResult = new ConfigurationInfo();
                            // Column lookups and casts repeat those in ConfigurationSelectAsync,
                            // so a change to the ConfigurationInfo columns has to be made in each
                            // copy.
                            procResult.ConfigurationID = (Guid)reader.GetValue(reader.GetOrdinal("configuration_id"));
                            procResult.DefinitionName = reader.IsDBNull(reader.GetOrdinal("definition_name")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("definition_name"));
                            procResult.ConfigurationType = reader.IsDBNull(reader.GetOrdinal("configuration_type")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("configuration_type"));
                            var _procResult_Contents = reader.GetValue(reader.GetOrdinal("contents"));
                            procResult.Contents = (_procResult_Contents == DBNull.Value) ? null : (System.String)_procResult_Contents;
                            var _procResult_SystemID = reader.GetValue(reader.GetOrdinal("system_id"));
                            procResult.SystemID = (_procResult_SystemID == DBNull.Value) ? new Nullable<Guid>() : (Nullable<Guid>)_procResult_SystemID;
                            var _procResult_ParameterData = reader.GetValue(reader.GetOrdinal("parameter_data"));
                            procResult.ParameterData = (_procResult_ParameterData == DBNull.Value) ? null : (System.String)_procResult_ParameterData;
                            var _procResult_Application = reader.GetValue(reader.GetOrdinal("application"));
                            procResult.Application = (_procResult_Application == DBNull.Value) ? null : (System.String)_procResult_Application;
                            var _procResult_Product = reader.GetValue(reader.GetOrdinal("product"));
                            procResult.Product = (_procResult_Product == DBNull.Value) ? null : (System.String)_procResult_Product;
                            var _procResult_Description = reader.GetValue(reader.GetOrdinal("description"));
                            procResult.Description = (_procResult_Description == DBNull.Value) ? null : (System.String)_procResult_Description;
                            var _procResult_EditedBy = reader.GetValue(reader.GetOrdinal("edited_by"));
                            procResult.EditedBy = (_procResult_EditedBy == DBNull.Value) ? null : (System.String)_procResult_EditedBy;
                            procResult.CreatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("created_utc"));
                            procResult.UpdatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("updated_utc"));
                            var _procResult_ExpirationUTC = reader.GetValue(reader.GetOrdinal("expiration_utc"));
                            procResult.ExpirationUTC = (_procResult_ExpirationUTC == DBNull.Value) ? new Nullable<DateTime>() : (Nullable<DateTime>)_procResult_ExpirationUTC;
                            var _procResult_IsEditLocal = reader.GetValue(reader.GetOrdinal("is_edit_local"));
                            procResult.IsEditLocal = (_procResult_IsEditLocal == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsEditLocal;
                            var _procResult_IsExpired = reader.GetValue(reader.GetOrdinal("is_expired"));
                            procResult.IsExpired = (_procResult_IsExpired == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsExpired;
                            procResults.Add(procResult);
                        }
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
            // Returns the in-memory rows wrapped by AsQueryable.
            return procResults.AsQueryable();
        }

        /// <summary>
        /// The token comes from the command timeout, like the other overloads.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectPendingUpdateAsync(System.String prmConfigurationTypes, System.String prmProduct, System.String prmListDelimiter)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout()))
            {
                return await ConfigurationSelectPendingUpdateAsync(prmConfigurationTypes, prmProduct, prmListDelimiter, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared_local.configuration_select_pending_updates with a delimited type string, a
        /// product and the delimiter, and maps rows to ConfigurationInfo from the same fifteen
        /// columns.
        /// </summary>
        public new async Task<IQueryable<ConfigurationInfo>> ConfigurationSelectPendingUpdateAsync(System.String prmConfigurationTypes, System.String prmProduct, System.String prmListDelimiter, CancellationToken cancellationToken)
        {
            List<ConfigurationInfo> procResults = new List<ConfigurationInfo>();
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync()
                    .ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared_local.configuration_select_pending_updates";
                    // The types string is passed whole as citext; the delimiter sent with it tells
                    // the function how the caller joined it.
                    var _prmConfigurationTypes = cmd.CreateParameter();
                    _prmConfigurationTypes.ParameterName = "prm_configuration_types";
                    _prmConfigurationTypes.Direction = ParameterDirection.Input;
                    _prmConfigurationTypes.DbType = DbType.String;
                    _prmConfigurationTypes.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmConfigurationTypes != null) { _prmConfigurationTypes.Value = prmConfigurationTypes; }
                    else { _prmConfigurationTypes.Size = -1; _prmConfigurationTypes.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmConfigurationTypes);
                    var _prmProduct = cmd.CreateParameter();
                    _prmProduct.ParameterName = "prm_product";
                    _prmProduct.Direction = ParameterDirection.Input;
                    _prmProduct.DbType = DbType.String;
                    _prmProduct.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProduct != null) { _prmProduct.Value = prmProduct; }
                    else { _prmProduct.Size = -1; _prmProduct.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmProduct);
                    var _prmListDelimiter = cmd.CreateParameter();
                    _prmListDelimiter.ParameterName = "prm_list_delimiter";
                    _prmListDelimiter.Direction = ParameterDirection.Input;
                    _prmListDelimiter.DbType = DbType.String;
                    _prmListDelimiter.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmListDelimiter != null) { _prmListDelimiter.Value = prmListDelimiter; }
                    else { _prmListDelimiter.Size = -1; _prmListDelimiter.Value = DBNull.Value; }
                    cmd.Parameters.Add(_prmListDelimiter);
                    cmd.Prepare();
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            var procResult = new ConfigurationInfo();
                            // The same unchecked Guid cast as in the other configuration queries:
                            // a NULL identifier throws.
                            procResult.ConfigurationID = (Guid)reader.GetValue(reader.GetOrdinal("configuration_id"));
                            procResult.DefinitionName = reader.IsDBNull(reader.GetOrdinal("definition_name")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("definition_name"));
                            procResult.ConfigurationType = reader.IsDBNull(reader.GetOrdinal("configuration_type")) ? null : (System.String)reader.GetValue(reader.GetOrdinal("configuration_type"));
                            var _procResult_Contents = reader.GetValue(reader.GetOrdinal("contents"));
                            procResult.Contents = (_procResult_Contents == DBNull.Value) ? null : (System.String)_procResult_Contents;
                            var _procResult_SystemID = reader.GetValue(reader.GetOrdinal("system_id"));
                            procResult.SystemID = (_procResult_SystemID == DBNull.Value) ? new Nullable<Guid>() : (Nullable<Guid>)_procResult_SystemID;
                            var _procResult_ParameterData = reader.GetValue(reader.GetOrdinal("parameter_data"));
                            procResult.ParameterData = (_procResult_ParameterData == DBNull.Value) ? null : (System.String)_procResult_ParameterData;
                            var _procResult_Application = reader.GetValue(reader.GetOrdinal("application"));
                            procResult.Application = (_procResult_Application == DBNull.Value) ? null : (System.String)_procResult_Application;
                            var _procResult_Product = reader.GetValue(reader.GetOrdinal("product"));
                            procResult.Product = (_procResult_Product == DBNull.Value) ? null : (System.String)_procResult_Product;
                            var _procResult_Description = reader.GetValue(reader.GetOrdinal("description"));
                            procResult.Description = (_procResult_Description == DBNull.Value) ? null : (System.String)_procResult_Description;
                            var _procResult_EditedBy = reader.GetValue(reader.GetOrdinal("edited_by"));
                            procResult.EditedBy = (_procResult_EditedBy == DBNull.Value) ? null : (System.String)_procResult_EditedBy;
                            procResult.CreatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("created_utc"));
                            procResult.UpdatedUTC = (System.DateTime)reader.GetValue(reader.GetOrdinal("updated_utc"));
                            var _procResult_ExpirationUTC = reader.GetValue(reader.GetOrdinal("expiration_utc"));
                            procResult.ExpirationUTC = (_procResult_ExpirationUTC == DBNull.Value) ? new Nullable<DateTime>() : (Nullable<DateTime>)_procResult_ExpirationUTC;
                            var _procResult_IsEditLocal = reader.GetValue(reader.GetOrdinal("is_edit_local"));
                            procResult.IsEditLocal = (_procResult_IsEditLocal == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsEditLocal;
                            var _procResult_IsExpired = reader.GetValue(reader.GetOrdinal("is_expired"));
                            procResult.IsExpired = (_procResult_IsExpired == DBNull.Value) ? new Nullable<Boolean>() : (Nullable<Boolean>)_procResult_IsExpired;
                            procResults.Add(procResult);
                        }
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
            // Buffered rows are wrapped for LINQ in memory.
            return procResults.AsQueryable();
        }
    }

    /// <summary>
    /// The base local configuration context: the connection to the local database and the
    /// defaults the derived context overrides.
    /// </summary>
    public class LocalConfigurationContextBase<T> : DbContext where T : DbConnection
    {
        /// <summary>
        /// Database connection string
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Only stores the string. It is not checked here and is first used in OnConfiguring, which
        /// EF runs later, when the context needs its options.
        /// </summary>
        public LocalConfigurationContextBase(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns command timeout for the context: the Database facade's, else 30 seconds.
        /// </summary>
        protected virtual TimeSpan GetCommandTimeout()
        {
            // Base fallback with a fixed 30 seconds and no per-instance setting. Example: facade
            // unset gives 30 seconds, and facade at 60 gives 60. The Npgsql subclass overrides
            // this, so its commands follow its own rule instead.
            return TimeSpan.FromSeconds(Database.GetCommandTimeout() ?? 30);
        }

        /// <summary>
        /// Gets the description of how the result parameter is bound in the command.
        /// </summary>
        protected virtual ParameterDirection ReturnValueParameterDirection
        {
            // Virtual so a provider subclass can choose how result parameters are bound; the
            // Npgsql subclass returns Output instead of this ReturnValue.
            get { return ParameterDirection.ReturnValue; }
        }

        /// <summary>
        /// EF calls this once the context first needs options; the Npgsql subclass calls it after
        /// adding its logger factory.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Rejects a null builder before any of its options are read.
            if (optionsBuilder == null)
            {
                throw new ArgumentNullException(nameof(optionsBuilder));
            }
            // Same rule as ConfigurationContextBase<T>: the constructor's connection string is used
            // unless a connection string or connection was supplied already.
            if (!optionsBuilder.IsConfigured || !optionsBuilder.Options.Extensions.OfType<Microsoft.EntityFrameworkCore.Infrastructure.RelationalOptionsExtension>().Any(ext => !string.IsNullOrEmpty(ext.ConnectionString) || ext.Connection != null) && !optionsBuilder.Options.Extensions.Any(ext => !(ext is Microsoft.EntityFrameworkCore.Infrastructure.RelationalOptionsExtension) && !(ext is Microsoft.EntityFrameworkCore.Infrastructure.CoreOptionsExtension)))
            {
                // Because && binds tighter than ||, this branch runs when the builder is not
                // configured, or when no relational extension has a connection string or
                // connection and no extension other than relational and core ones is present.
                // Example: UseNpgsql with a string already set makes both parts false, so the
                // branch is skipped. A builder holding only a logger factory still gets the stored
                // string.
                if (typeof(T) == typeof(NpgsqlConnection))
                {
                    // UseNpgsql applies the string stored by the constructor as the provider
                    // setting.
                    optionsBuilder.UseNpgsql(_connectionString);
                }
                else
                {
                    // Other connection types have no provider setup here, so configuring such a
                    // context fails with NotSupportedException.
                    throw new NotSupportedException();
                }
            }

            // DbContext's own OnConfiguring runs last.
            base.OnConfiguring(optionsBuilder);
        }
    }
}
