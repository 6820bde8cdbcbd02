using System;
using System.Data;
using System.Data.Common;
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
    ///     The local settings context on configuration
    /// </summary>
    public class LocalSettingsContext : SettingsContextBase
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="LocalSettingsContext"/> class.
        /// </summary>
        public LocalSettingsContext()
            : base(DbHelper.DefaultConnectionStringSource.GetConnectionString(true), true)
        {
        }

    }

    /// <summary>
    /// The base of detail context of settings
    /// </summary>
    public class SettingsContextBase : SettingsContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Command timeout set for the context
        /// </summary>
        private TimeSpan _commandTimeout = TimeSpan.Zero;

        /// <summary>
        ///     Initializes a new instance of the <see cref="SettingsContextBase"/> class.
        /// </summary>
        public SettingsContextBase(string connectionString, bool isLocal = false)
            : base(connectionString, isLocal)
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
            // This factory and DefaultCommandTimeoutInSeconds are static on SettingsContextBase.
            // One value is therefore shared by local and main settings contexts, and it is
            // separate from the ConfigurationContextBase properties.
            if (LoggerFactory != null) {

                optionsBuilder.UseLoggerFactory(LoggerFactory);
            }
            // The logger is registered before the base call, and the base call still supplies the
            // connection string when only core options are present.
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
                // The value is also pushed to EF Core, so ordinary queries on this context get the
                // same timeout.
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
            // Only a positive explicit value wins. For example, nothing set gives 30 s,
            // DefaultCommandTimeoutInSeconds = 60 with no EF Core timeout gives 60 s, and
            // CommandTimeout = 10 s gives 10 s.
            if (_commandTimeout > TimeSpan.Zero)
                return _commandTimeout;
            int? defaultTimeout = Database.GetCommandTimeout();
            // The static default is read on every call, so changing it affects existing local and
            // main contexts whose EF Core timeout is unset.
            return TimeSpan.FromSeconds(defaultTimeout ?? DefaultCommandTimeoutInSeconds);
        }

        /// <summary>
        /// Gets the description of how parameter is bound in the command.
        /// </summary>
        protected override ParameterDirection ReturnValueParameterDirection
        {
            // The settings procedures in this class add no return value parameter, so this
            // override has no effect on their calls.
            get { return ParameterDirection.Output; }
        }

        /// <summary>
        /// Calls procedure shared.settings_delete_by_name(prm_name character varying)
        /// </summary>
        /// <param name="prmName">Value for prm_name</param>
        /// <returns>void</returns>
        public async Task SettingsDeleteByNameAsync(string prmName)
        {
            TimeSpan timeout = this.GetCommandTimeout();

            // The timer starts before the connection opens, so opening time counts against the
            // timeout, although only the execute call receives the token.
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
            {
                await SettingsDeleteByNameAsync(prmName, cancellationTokenSource.Token).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Calls procedure shared.settings_delete_by_name(prm_name character varying)
        /// </summary>
        /// <param name="prmName">Value for prm_name</param>
        /// <param name="cancellationToken">Cancellation token to cancel command</param>
        /// <returns>void</returns>
        public async Task SettingsDeleteByNameAsync(string prmName, System.Threading.CancellationToken cancellationToken)
        {
            DbConnection connection = Database.GetDbConnection();

            NpgsqlConnection npgsqlConnection = connection as NpgsqlConnection;
            if (npgsqlConnection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;

            // Only a connection this method opens is closed again; one opened by the caller stays
            // open.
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
                    cmd.CommandText = @"shared.settings_delete_by_name";
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_name";
                        parameter.DbType = DbType.String;
                        // This is set after DbType, and the later assignment wins, so Npgsql sends
                        // the value as citext.
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        parameter.Direction = ParameterDirection.Input;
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
                    // Prepare runs only after all parameters are added, because it uses the
                    // complete parameter list.
                    cmd.Prepare();


                    // The affected-row count is discarded. Deleting a name that does not exist
                    // therefore completes without error unless the procedure raises one.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                }
            }
            finally
            {
                // This runs on success, failure and cancellation, so a connection opened here is
                // always closed.
                if (needClose)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Calls procedure shared.settings_set_value_by_name(prm_name character varying, prm_value character varying)
        /// </summary>
        /// <param name="prmName">Value for prm_name</param>
        /// <param name="prmValue">Value for prm_value</param>
        /// <returns>void</returns>
        public async Task SettingsSetValueByNameAsync(string prmName, string prmValue)
        {
            TimeSpan timeout = this.GetCommandTimeout();

            // The same timer rule applies as for the delete call: opening time counts against the
            // timeout.
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
            {
                await SettingsSetValueByNameAsync(prmName, prmValue, cancellationTokenSource.Token).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Calls procedure shared.settings_set_value_by_name(prm_name character varying, prm_value character varying)
        /// </summary>
        /// <param name="prmName">Value for prm_name</param>
        /// <param name="prmValue">Value for prm_value</param>
        /// <param name="cancellationToken">Cancellation token to cancel command</param>
        /// <returns>void</returns>
        public async Task SettingsSetValueByNameAsync(string prmName, string prmValue, System.Threading.CancellationToken cancellationToken)
        {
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
                    cmd.CommandText = @"shared.settings_set_value_by_name";
                    {
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = "prm_name";
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        parameter.Direction = ParameterDirection.Input;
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
                        parameter.ParameterName = "prm_value";
                        parameter.DbType = DbType.String;
                        parameter.NpgsqlDbType = NpgsqlDbType.Citext;
                        parameter.Direction = ParameterDirection.Input;
                        // A null value is sent as SQL NULL rather than an empty string, and how it
                        // is stored is up to the procedure.
                        if (prmValue == null)
                        {
                            parameter.Size = -1;
                            parameter.Value = DBNull.Value;
                        }
                        else
                        {
                            parameter.Value = prmValue;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    cmd.Prepare();


                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Gets or sets default command timeout (in seconds) used for the context
        /// </summary>
        public static int DefaultCommandTimeoutInSeconds { get; set; } = 30;
    }
}
