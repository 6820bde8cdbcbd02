using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

using Npgsql;
using NpgsqlTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using Meltavex.Configuration.Data;
using Meltavex.Data;

namespace Meltavex.Configuration.Data
{
    /// <summary>
    /// The context of configuration
    /// </summary>
    public class ConfigurationContext : ConfigurationContextBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationContext"/> class with default parameters.
        /// </summary>
        public ConfigurationContext()
            : this(true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationContext"/> class with custom parameters.
        /// </summary>
        /// <param name="allowWrites">Whether to allow write operations</param>
        public ConfigurationContext(bool allowWrites)
            : base(DbHelper.DefaultConnectionStringSource.GetConnectionString(false))
        {
        }
    }

    /// <summary>
    /// The base configuration context
    /// </summary>
    public class ConfigurationContextBase : ConfigurationContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Command timeout set for the context
        /// </summary>
        private TimeSpan _commandTimeout = TimeSpan.Zero;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationContextBase"/> class with custom parameters.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        public ConfigurationContextBase(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Gets or sets a factory used to create loggers (for debugging purposes).
        /// </summary>
        public static ILoggerFactory LoggerFactory { get; set; }

        /// <summary>
        /// Configures optionsBuilder for the current context (for debugging purposes).
        /// </summary>
        /// <param name="optionsBuilder">Options builder</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (LoggerFactory != null)
            {

                // This factory is static on ConfigurationContextBase, so it applies to every
                // instance configured after it is set. It is a separate property from
                // SettingsContextBase.LoggerFactory.
                optionsBuilder.UseLoggerFactory(LoggerFactory);
            }
            // The logger factory is added before this call. The base class may therefore see a
            // builder that already holds core options, and it must still fall back to its own
            // connection string.
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Gets command timeout for the context
        /// </summary>
        /// <remarks>
        /// It has higher priority over underlying connection timeouts, if being set to a positive TimeSpan value, otherwise ignored.
        /// </remarks>
        public TimeSpan CommandTimeout
        {
            get { return GetCommandTimeout(); }
            set
            {
                _commandTimeout = value;
                // The value is also pushed to EF Core, so queries issued through the context use
                // the same timeout, not only the procedure calls in this class.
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
        /// Returns command timeout for the context.
        /// </summary>
        /// <returns>TimeSpan</returns>
        protected override TimeSpan GetCommandTimeout()
        {
            // Only a positive explicit timeout wins; zero or negative falls through to the EF Core
            // setting and then to the static default. For example, with nothing set the result is
            // 30 s, after Database.SetCommandTimeout(45) it is 45 s, and after CommandTimeout =
            // TimeSpan.FromMinutes(2) it is 120 s.
            if (_commandTimeout > TimeSpan.Zero)
                return _commandTimeout;
            int? defaultTimeout = Database.GetCommandTimeout();
            // DefaultCommandTimeoutInSeconds is read on every call, so changing it also affects
            // existing contexts whose EF Core timeout is still unset.
            return TimeSpan.FromSeconds(defaultTimeout ?? DefaultCommandTimeoutInSeconds);
        }

        /// <summary>
        /// Gets the description of how parameter is bound in the command.
        /// </summary>
        protected override ParameterDirection ReturnValueParameterDirection
        {
            // This overrides the base ReturnValue direction, so the procedure result is bound as
            // an Output parameter and read back after execution.
            get { return ParameterDirection.Output; }
        }

        /// <summary>
        /// Calls procedure shared.tool_configuration_remove(prm_product_name character varying, prm_display_name character varying)
        /// </summary>
        /// <param name="prmProductName">Value for prm_product_name</param>
        /// <param name="prmDisplayName">Value for prm_display_name</param>
        /// <returns>int</returns>
        public async Task<int> ToolConfigurationRemoveAsync(string prmProductName, string prmDisplayName)
        {
            TimeSpan timeout = this.GetCommandTimeout();

            // The timer starts before the connection is opened, so opening time counts against the
            // timeout even though OpenAsync is not given the token. The await stays inside the
            // using so the source is not disposed while the command runs.
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
            {
                return await ToolConfigurationRemoveAsync(prmProductName, prmDisplayName, cancellationTokenSource.Token).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Calls procedure shared.tool_configuration_remove(prm_product_name character varying, prm_display_name character varying)
        /// </summary>
        /// <param name="prmProductName">Value for prm_product_name</param>
        /// <param name="prmDisplayName">Value for prm_display_name</param>
        /// <param name="cancellationToken">Cancellation token to cancel command</param>
        /// <returns>int</returns>
        public async Task<int> ToolConfigurationRemoveAsync(string prmProductName, string prmDisplayName, System.Threading.CancellationToken cancellationToken)
        {
            // This stays 0 when the procedure returns NULL.
            int result = 0;

            // This is the context's own connection, shared with EF Core queries, and it is not
            // disposed here.
            DbConnection connection = Database.GetDbConnection();

            NpgsqlConnection npgsqlConnection = connection as NpgsqlConnection;
            if (npgsqlConnection == null)
            {
                // These parameters are built as Npgsql parameters, so any other provider fails
                // here, before the connection is opened.
                throw new NotSupportedException("Unsupported database connection type.");
            }

            // needClose records whether this method opened the connection. A connection the caller
            // had already opened is left open afterwards.
            bool needClose = false;

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {


                using (var cmd = npgsqlConnection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = @"shared.tool_configuration_remove";
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_product_name";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        // This is assigned after DbType, and the later assignment wins, so Npgsql
                        // sends the value as citext.
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        // A null argument is sent as SQL NULL, and the procedure decides how to
                        // treat it.
                        if (prmProductName == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmProductName;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_display_name";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmDisplayName == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmDisplayName;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    // This is added after all inputs. Its direction comes from the virtual
                    // property, so it is Output in this class.
                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // Prepare works on the full parameter list, so every parameter, including the
                    // return value, must be added before this call.
                    cmd.Prepare();

                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A NULL result leaves 0, so callers cannot tell a NULL from a real 0. The
                    // cast throws InvalidCastException if the procedure returns anything other
                    // than a boxed int, for example a bigint value.
                    if (!(returnValueParameter.Value is DBNull)) result = (int)returnValueParameter.Value;

                }
            }
            finally
            {
                // This runs on success, failure and cancellation, so a connection opened here is
                // closed again in every case.
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Calls procedure shared.tool_configurations_update(prm_name character varying, prm_description character varying, prm_tool_type int, prm_permission_type int, prm_product character varying, prm_parameter_format character varying, prm_mappings character varying, prm_file_path character varying, prm_file_format character varying, prm_location character varying, prm_write_to_file smallint, prm_disable_tool boolean)
        /// </summary>
        /// <param name="prmName">Value for prm_name</param>
        /// <param name="prmDescription">Value for prm_description</param>
        /// <param name="prmToolType">Value for prm_tool_type</param>
        /// <param name="prmPermissionType">Value for prm_permission_type</param>
        /// <param name="prmProduct">Value for prm_product</param>
        /// <param name="prmParameterFormat">Value for prm_parameter_format</param>
        /// <param name="prmMappings">Value for prm_mappings</param>
        /// <param name="prmFilePath">Value for prm_file_path</param>
        /// <param name="prmFileFormat">Value for prm_file_format</param>
        /// <param name="prmLocation">Value for prm_location</param>
        /// <param name="prmWriteToFile">Value for prm_write_to_file</param>
        /// <param name="prmDisableTool">Value for prm_disable_tool</param>
        /// <returns>int</returns>
        public async Task<int> ToolConfigurationsUpdateAsync(string prmName, string prmDescription, int? prmToolType, int? prmPermissionType, string prmProduct, string prmParameterFormat, string prmMappings, string prmFilePath, string prmFileFormat, string prmLocation, short? prmWriteToFile, bool? prmDisableTool)
        {
            TimeSpan timeout = this.GetCommandTimeout();

            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
            {
                // This follows the same pattern as the remove overload: one timer bounds the whole
                // call and is disposed when it finishes.
                return await ToolConfigurationsUpdateAsync(prmName, prmDescription, prmToolType, prmPermissionType, prmProduct, prmParameterFormat, prmMappings, prmFilePath, prmFileFormat, prmLocation, prmWriteToFile, prmDisableTool, cancellationTokenSource.Token).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Calls procedure shared.tool_configurations_update(prm_name character varying, prm_description character varying, prm_tool_type int, prm_permission_type int, prm_product character varying, prm_parameter_format character varying, prm_mappings character varying, prm_file_path character varying, prm_file_format character varying, prm_location character varying, prm_write_to_file smallint, prm_disable_tool boolean)
        /// </summary>
        /// <param name="prmName">Value for prm_name</param>
        /// <param name="prmDescription">Value for prm_description</param>
        /// <param name="prmToolType">Value for prm_tool_type</param>
        /// <param name="prmPermissionType">Value for prm_permission_type</param>
        /// <param name="prmProduct">Value for prm_product</param>
        /// <param name="prmParameterFormat">Value for prm_parameter_format</param>
        /// <param name="prmMappings">Value for prm_mappings</param>
        /// <param name="prmFilePath">Value for prm_file_path</param>
        /// <param name="prmFileFormat">Value for prm_file_format</param>
        /// <param name="prmLocation">Value for prm_location</param>
        /// <param name="prmWriteToFile">Value for prm_write_to_file</param>
        /// <param name="prmDisableTool">Value for prm_disable_tool</param>
        /// <param name="cancellationToken">Cancellation token to cancel command</param>
        /// <returns>int</returns>
        public async Task<int> ToolConfigurationsUpdateAsync(string prmName, string prmDescription, int? prmToolType, int? prmPermissionType, string prmProduct, string prmParameterFormat, string prmMappings, string prmFilePath, string prmFileFormat, string prmLocation, short? prmWriteToFile, bool? prmDisableTool, System.Threading.CancellationToken cancellationToken)
        {
            int result = 0;

            DbConnection connection = Database.GetDbConnection();

            NpgsqlConnection npgsqlConnection = connection as NpgsqlConnection;
            if (npgsqlConnection == null)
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


                using (var cmd = npgsqlConnection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = @"shared.tool_configurations_update";
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_name";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmName == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmName;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_description";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmDescription == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmDescription;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_tool_type";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.Int32;
                        // Nullable numeric and boolean arguments follow the same rule as strings.
                        // A missing value becomes SQL NULL; otherwise the unwrapped value is sent.
                        if (prmToolType == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmToolType.Value;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_permission_type";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.Int32;
                        if (prmPermissionType == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmPermissionType.Value;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_product";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmProduct == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmProduct;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_parameter_format";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmParameterFormat == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmParameterFormat;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_mappings";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmMappings == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmMappings;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_file_path";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmFilePath == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmFilePath;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_file_format";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmFileFormat == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmFileFormat;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_location";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        if (prmLocation == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmLocation;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_write_to_file";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.Int16;
                        if (prmWriteToFile == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmWriteToFile.Value;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_disable_tool";
                        parameter.Direction = ParameterDirection.Input;
                        parameter.DbType = DbType.Boolean;
                        if (prmDisableTool == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmDisableTool.Value;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();

                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // The same NULL-to-0 rule and int cast apply as in the remove method.
                    if (!(returnValueParameter.Value is DBNull)) result = (int)returnValueParameter.Value;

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
        /// Gets or sets default command timeout (in seconds) used for the context
        /// </summary>
        public static int DefaultCommandTimeoutInSeconds { get; set; } = 30;
    }

    /// <summary>
    /// The base configuration context
    /// </summary>
    public class ConfigurationContextBase<T> : Microsoft.EntityFrameworkCore.DbContext where T : DbConnection
    {
        /// <summary>
        /// Database connection string
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationContext"/> class with custom parameters.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        public ConfigurationContextBase(string connectionString)
        {
            // This is used only when OnConfiguring finds no connection already supplied.
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns command timeout for the context.
        /// </summary>
        /// <returns>TimeSpan</returns>
        protected virtual TimeSpan GetCommandTimeout()
        {
            int? defaultTimeout = Database.GetCommandTimeout();
            // The base fallback is fixed at 30 seconds. The derived classes override this method
            // to use their own static default instead.
            return TimeSpan.FromSeconds(defaultTimeout ?? 30);
        }

        /// <summary>
        /// Gets the description of how parameter is bound in the command.
        /// </summary>
        protected virtual ParameterDirection ReturnValueParameterDirection
        {
            // This is the default for generic contexts; the derived classes replace it with
            // Output.
            get { return ParameterDirection.ReturnValue; }
        }

        /// <summary>
        /// Configures optionsBuilder for the current context (for debugging purposes).
        /// </summary>
        /// <param name="optionsBuilder">Options builder</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // we will take the connection used in constructor only in case DbContext was instantiated without a connection
            Type connectionType = typeof(T);
            if (optionsBuilder == null)
            {
                throw new ArgumentNullException(nameof(optionsBuilder));
            }
            // Because && binds tighter than ||, the constructor's connection string is applied in
            // two cases. The first is when nothing is configured. The second is when no relational
            // extension holds a connection string or connection and every extension present is
            // core or relational. That second case keeps the fallback working when a derived
            // OnConfiguring has already added core options such as a logger factory.
            if (!optionsBuilder.IsConfigured || !optionsBuilder.Options.Extensions.OfType<RelationalOptionsExtension>().Any(ext => !string.IsNullOrEmpty(ext.ConnectionString) || ext.Connection != null) && !optionsBuilder.Options.Extensions.Any(ext => !(ext is RelationalOptionsExtension) && !(ext is CoreOptionsExtension)))
            {
                // Only NpgsqlConnection is supported for T. Any other connection type throws when
                // the context is configured without a connection.
                if (connectionType == typeof(NpgsqlConnection))
                {
                    optionsBuilder.UseNpgsql(_connectionString);
                }
                else
                {
                    throw new NotSupportedException("");
                }
            }

            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Gets or sets an instance of <see cref="DbSet{TEntity}"/> for <see cref="ToolConfiguration"/>
        /// </summary>
        public virtual DbSet<ToolConfiguration> ToolConfigurations { get; set; }

        /// <summary>
        /// Configures behavioral patterns for entity types
        /// </summary>
        /// <param name="modelBuilder">Model builder</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // This is the only entity configuration applied to this model.
            modelBuilder.ApplyConfiguration(new ToolConfigurationConfiguration());
        }

        /// <summary>
        /// Checks whether at least one entry has been modified in change tracking. This is needed to determine whether a context is dirty and requires saving to data source to persist data changes.
        /// </summary>
        /// <returns><value>true</value> when there are modified entities in context. Otherwise returns <value>false</value></returns>
        public bool HasChanges()
        {
            // Unchanged and Detached entries are ignored. An empty tracker, or one holding only
            // loaded and untouched entities, returns false. Entries() runs change detection when
            // automatic detection is enabled, so edits to tracked entity properties are counted.
            return ChangeTracker.Entries().Any(e => e.State == EntityState.Modified || e.State == EntityState.Deleted || e.State == EntityState.Added);
        }
    }
}
