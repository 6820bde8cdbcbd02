using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using System.Data;
using System.Linq;
using System.Data.Common;
using System.Transactions;

namespace Meltavex.Configuration.Data
{
    /// <summary>
    /// The Data context for a database connection holding the settings.
    /// </summary>
    public class SettingsContextBase<T> : DbContext where T : DbConnection
    {
        private readonly string _connectionString;
        private readonly SettingConfiguration _settingConfiguration;

        /// <summary>
        /// Construct an instance of the <see cref="SettingsContextBase{T}"/> that will query the
        /// database specified by the provided connection string.
        /// </summary>
        /// <param name="connectionString">The connection string used to perform
        /// queries.</param>
        public SettingsContextBase( string connectionString, bool isLocal = false )
        {
            _connectionString = connectionString;
            _settingConfiguration = new SettingConfiguration( isLocal );
        }

        /// <summary>
        /// Use the default command timeout for all queries, or 30 seconds when none is set.
        /// </summary>
        /// <returns></returns>
        protected virtual TimeSpan GetCommandTimeout()
        {
            // GetCommandTimeout returns null when no timeout was set, so the 30-second fallback
            // applies; a set value of 60 gives TimeSpan.FromSeconds(60).
            return TimeSpan.FromSeconds( Database.GetCommandTimeout() ?? 30 );
        }

        /// <summary>
        /// Override this in tests to set the return value direction.
        /// The default is <see cref="ParameterDirection.ReturnValue"/>
        /// </summary>
        protected virtual ParameterDirection ReturnValueParameterDirection
        {
            get { return ParameterDirection.ReturnValue; }
        }

        /// <summary>
        /// This is where the EF Context needs to be set up.  The required directly parameters are here:
        /// </summary>
        /// <param name="optionsBuilder">The options that are configured as part of contructing this context</param>
        protected override void OnConfiguring( DbContextOptionsBuilder optionsBuilder )
        {
            Type contextType  = typeof( T );

            if ( optionsBuilder == null ) {
                throw new ArgumentNullException( nameof( optionsBuilder ) );
            }

            // && binds tighter than ||, so the provider is set here when the builder is
            // unconfigured, or when no relational extension carries a connection string or
            // connection and no extension other than core or relational is present.
            if ( !optionsBuilder.IsConfigured
                || !optionsBuilder.Options.Extensions.OfType<RelationalOptionsExtension>()
                    .Any( ext => !String.IsNullOrEmpty( ext.ConnectionString ) || ext.Connection != null )
                && !optionsBuilder.Options.Extensions
                    .Any( ext => !( ext is RelationalOptionsExtension || ext is CoreOptionsExtension ) ) )
            {
                // Only Npgsql is supported; any other T throws, but only when the provider has to
                // be set here.
                if ( contextType == typeof( NpgsqlConnection ) ) {
                    optionsBuilder.UseNpgsql( _connectionString );
                } else {
                    throw new NotSupportedException();
                }
            }


            base.OnConfiguring( optionsBuilder );
        }


        /// <summary>
        /// The DB set for settings accessors.
        /// </summary>
        public virtual DbSet<Setting> Settings { get; set; }

        /// <summary>
        /// Configure the fluent configuration of the tables, indices, etc for the data context.
        /// </summary>
        /// <param name="modelBuilder">The modelBuilder that contains the fluent configuration necessary for the context</param>
        protected override void OnModelCreating( ModelBuilder modelBuilder )
        {
            // The schema is fixed when the context is constructed, through the isLocal flag.
            modelBuilder.ApplyConfiguration( _settingConfiguration );
        }

        /// <summary>
        /// Reports whether SaveChanges would write anything; Unchanged and Detached entries do not
        /// count.
        /// </summary>
        public bool HasChanges()
        {
            // Entries() runs change detection by default, so edited properties on tracked entities
            // show as Modified.
            return ChangeTracker.Entries().Any( e => e.State == EntityState.Added || e.State == EntityState.Deleted || e.State == EntityState.Modified );
        }
    }
}
