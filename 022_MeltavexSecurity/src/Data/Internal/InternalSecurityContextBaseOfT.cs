/*
 * Defines a generic Entity Framework Core context over the security tables, where T names the
 * connection type. For T, only NpgsqlConnection is accepted. The constructor stores a connection
 * string, which OnConfiguring uses only when the options builder has no connection or provider
 * yet. OnModelCreating applies one configuration class for each entity exposed as a DbSet.
 * HasChanges reports whether the change tracker holds pending inserts, updates or deletes. Derived
 * contexts can override the command timeout and the direction used for return-value parameters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace Meltavex.Security.Data.Internal
{
    /// <summary>
    /// Base type for a Entity Framework context that is to be created based upon
    /// procedure calls defined for a given data base schema.
    /// </summary>
    /// <typeparam name="T">The type of DbConnection to be created.</typeparam>
    /// <remarks>You should derive a type from this base.</remarks>
    public class InternalSecurityContextBase<T> : DbContext
        where T : DbConnection
    {
        /// <summary>
        /// Read only in OnConfiguring, and only when no connection or provider was configured
        /// beforehand; it is never validated here, so a null or bad string fails later, when the
        /// Npgsql provider opens a connection.
        /// </summary>
        private readonly String _connectionString;

        public InternalSecurityContextBase(String connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Database.GetCommandTimeout returns seconds as a nullable int, and null falls back to 30;
        /// for example, a configured 120 gives a span of 2 minutes, and no setting gives 30
        /// seconds.
        /// </summary>
        protected virtual TimeSpan GetCommandTimeout()
        {
            return TimeSpan.FromSeconds(Database.GetCommandTimeout() ?? 30);
        }

        /// <summary>
        /// Derived contexts can override this to supply a different direction; the base always
        /// answers ReturnValue.
        /// </summary>
        protected virtual ParameterDirection ReturnValueParameterDirection
        {
            get
            {
                return ParameterDirection.ReturnValue;
            }
        }

        /// <summary>
        /// Guts of the configuring options available for initial context configuration.
        /// </summary>
        /// <param name="optionsBuilder">This is the already created builder object for initial options.</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Computed before the null check; it only selects the provider branch below.
            Type T1Type = typeof(T);

            if (optionsBuilder == null)
            {
                throw new ArgumentNullException("optionsBuilder");
            }

            // True only when the builder is configured and a relational extension already carries
            // a connection string or a connection object, so a context built with preconfigured
            // options keeps them instead of getting _connectionString.
            bool alreadyConfigured = optionsBuilder.IsConfigured && optionsBuilder.Options.Extensions.OfType<RelationalOptionsExtension>().Any(ext =>
                        !String.IsNullOrEmpty(ext.ConnectionString) ||
                        ext.Connection != null);

            // Catches any provider extension that is neither relational nor core, such as a
            // non-relational test provider; extensions derived from RelationalOptionsExtension are
            // judged by the check above instead.
            bool alreadyConfiguredGeneric = optionsBuilder.Options.Extensions.Any(ext => { return !(ext is RelationalOptionsExtension) && !(ext is CoreOptionsExtension); });

            // Both checks must be false before this base adds its own provider; otherwise the
            // existing configuration is left as it is.
            if ((!alreadyConfigured) && (!alreadyConfiguredGeneric))
            {
                // Only NpgsqlConnection is supported; any other T reaches the
                // NotSupportedException below, and does so only on a builder without existing
                // configuration.
                if (T1Type == typeof(NpgsqlConnection))
                {
                    var res = optionsBuilder.UseNpgsql(_connectionString);
                }
                else
                {
                    throw new NotSupportedException("");
                }

            }

            // Runs after the provider decision, so the base implementation sees the options as
            // finally set here.
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// EF Core initializes these settable DbSet properties when the context is constructed;
        /// each entity type here has a matching configuration applied in OnModelCreating.
        /// </summary>
        public virtual DbSet<AuthenticationCertificateEntity> AuthenticationCertificates { get; set; }
        public virtual DbSet<UserFacilityEntity> UserFacilities { get; set; }
        public virtual DbSet<ActiveSessionInfoEntity> ActiveSessionInfo { get; set; }
        public virtual DbSet<ActiveSessionLicensingEntity> ActiveSessionLicenses { get; set; }
        public virtual DbSet<ActiveSessionPermissionEntity> ActiveSessionPermissions { get; set; }
        public virtual DbSet<ActiveSessionRoleEntity> ActiveSessionRoles { get; set; }
        public virtual DbSet<ActiveSessionRolesLicensingEntity> ActiveSessionRolesLicensings { get; set; }
        public virtual DbSet<ActiveSessionEntity> ActiveSessions { get; set; }
        public virtual DbSet<AuthenticationTicket> AuthenticationTickets { get; set; }
        public virtual DbSet<DepartmentEntity> Departments { get; set; }
        public virtual DbSet<ExternalParametersLookupEntity> ExternalParametersLookup { get; set; }
        public virtual DbSet<FacilityEntity> Facilities { get; set; }
        public virtual DbSet<FacilityAliasEntity> FacilityAliases { get; set; }
        public virtual DbSet<FacilityMedicalGroupEntity> FacilityMedicalGroups { get; set; }
        public virtual DbSet<LdapDirectoryEntity> LdapDirectories { get; set; }
        public virtual DbSet<LdapDirectoryPasswordEntity> LdapDirectoryPasswordEntities { get; set; }
        public virtual DbSet<LimitedUseTokenEntity> LimitedUseTokenEntities { get; set; }
        public virtual DbSet<MedicalGroupPatientGroupEntity> MedicalGroupPatientGroups { get; set; }
        public virtual DbSet<MedicalGroupEntity> MedicalGroups { get; set; }
        public virtual DbSet<MedicalGroupsWithoutFacilityEntity> MedicalGroupsWithoutFacilities { get; set; }
        public virtual DbSet<MedicalGroupsWithoutPatientGroupEntity> MedicalGroupsWithoutPatientGroups { get; set; }
        public virtual DbSet<MedicalGroupToLdapMapEntity> MedicalGroupToLdapMaps { get; set; }
        public virtual DbSet<MembershipEntity> Memberships { get; set; }
        public virtual DbSet<PatientGroupEntity> PatientGroups { get; set; }
        public virtual DbSet<ProductEntity> Products { get; set; }
        public virtual DbSet<ProfileArchive> ProfileArchives { get; set; }
        public virtual DbSet<Profile> Profiles { get; set; }
        public virtual DbSet<RevokedPermissionEntity> RevokedPermissions { get; set; }
        public virtual DbSet<RoleGroupEntity> RoleGroups { get; set; }
        public virtual DbSet<RoleLicenseStatEntity> RoleLicenseStats { get; set; }
        public virtual DbSet<RoleOptionEntity> RoleOptions { get; set; }
        public virtual DbSet<RoleEntity> Roles { get; set; }
        public virtual DbSet<RoleToLdapMapEntity> RoleToLdapMaps { get; set; }
        public virtual DbSet<UserAliasEntity> UserAliases { get; set; }
        public virtual DbSet<UserEntity> Users { get; set; }
        public virtual DbSet<UsersInMedicalGroupEntity> UsersInMedicalGroups { get; set; }
        public virtual DbSet<UsersInPatientGroupEntity> UsersInPatientGroups { get; set; }
        public virtual DbSet<UsersInRoleEntity> UsersInRoles { get; set; }

        /// <summary>
        /// Mapping for every entity comes from its own IEntityTypeConfiguration class; adding a
        /// DbSet above without adding its configuration here leaves that entity to EF Core
        /// conventions.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration<ActiveSessionInfoEntity>(new ActiveSessionInfoEntityConfiguration());
            modelBuilder.ApplyConfiguration<ActiveSessionLicensingEntity>(new ActiveSessionLicensingEntityConfiguration());
            modelBuilder.ApplyConfiguration<ActiveSessionPermissionEntity>(new ActiveSessionPermissionEntityConfiguration());
            modelBuilder.ApplyConfiguration<ActiveSessionRoleEntity>(new ActiveSessionRoleEntityConfiguration());
            modelBuilder.ApplyConfiguration<ActiveSessionRolesLicensingEntity>(new ActiveSessionRolesLicensingEntityConfiguration());
            modelBuilder.ApplyConfiguration<ActiveSessionEntity>(new ActiveSessionEntityConfiguration());
            modelBuilder.ApplyConfiguration<AuthenticationCertificateEntity>(new AuthenticationCertificateEntityConfiguration());
            modelBuilder.ApplyConfiguration<AuthenticationTicket>(new AuthenticationTicketConfiguration());
            modelBuilder.ApplyConfiguration<DepartmentEntity>(new DepartmentEntityConfiguration());
            modelBuilder.ApplyConfiguration<ExternalParametersLookupEntity>(new ExternalParametersLookupEntityConfiguration());
            modelBuilder.ApplyConfiguration<FacilityEntity>(new FacilityEntityConfiguration());
            modelBuilder.ApplyConfiguration<FacilityAliasEntity>(new FacilityAliasEntityConfiguration());
            modelBuilder.ApplyConfiguration<FacilityMedicalGroupEntity>(new FacilityMedicalGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<LdapDirectoryEntity>(new LdapDirectoryEntityConfiguration());
            modelBuilder.ApplyConfiguration<LdapDirectoryPasswordEntity>(new LdapDirectoryPasswordEntityConfiguration());
            modelBuilder.ApplyConfiguration<LimitedUseTokenEntity>(new LimitedUseTokenEntityConfiguration());
            modelBuilder.ApplyConfiguration<MedicalGroupPatientGroupEntity>(new MedicalGroupPatientGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<MedicalGroupToLdapMapEntity>(new MedicalGroupToLdapMapEntityConfiguration());
            modelBuilder.ApplyConfiguration<MedicalGroupEntity>(new MedicalGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<MedicalGroupsWithoutFacilityEntity>(new MedicalGroupsWithoutFacilityEntityConfiguration());
            modelBuilder.ApplyConfiguration<MedicalGroupsWithoutPatientGroupEntity>(new MedicalGroupsWithoutPatientGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<MembershipEntity>(new MembershipEntityConfiguration());
            modelBuilder.ApplyConfiguration<PatientGroupEntity>(new PatientGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<ProductEntity>(new ProductEntityConfiguration());
            modelBuilder.ApplyConfiguration<Profile>(new ProfileConfiguration());
            modelBuilder.ApplyConfiguration<ProfileArchive>(new ProfileArchiveConfiguration());
            modelBuilder.ApplyConfiguration<RevokedPermissionEntity>(new RevokedPermissionEntityConfiguration());
            modelBuilder.ApplyConfiguration<RoleGroupEntity>(new RoleGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<RoleLicenseStatEntity>(new RoleLicenseStatEntityConfiguration());
            modelBuilder.ApplyConfiguration<RoleOptionEntity>(new RoleOptionEntityConfiguration());
            modelBuilder.ApplyConfiguration<RoleToLdapMapEntity>(new RoleToLdapMapEntityConfiguration());
            modelBuilder.ApplyConfiguration<RoleEntity>(new RoleEntityConfiguration());
            modelBuilder.ApplyConfiguration<UserAliasEntity>(new UserAliasEntityConfiguration());
            modelBuilder.ApplyConfiguration<UserFacilityEntity>(new UserFacilityEntityConfiguration());
            modelBuilder.ApplyConfiguration<UserEntity>(new UserEntityConfiguration());
            modelBuilder.ApplyConfiguration<UsersInMedicalGroupEntity>(new UsersInMedicalGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<UsersInPatientGroupEntity>(new UsersInPatientGroupEntityConfiguration());
            modelBuilder.ApplyConfiguration<UsersInRoleEntity>(new UsersInRoleEntityConfiguration());
        }

        /// <summary>
        /// Unchanged and Detached entries are excluded, so a context that has only queried data
        /// returns false; by default, Entries() runs change detection first, so plain property
        /// edits on tracked entities count as Modified.
        /// </summary>
        public Boolean HasChanges()
        {
            return ChangeTracker.Entries().Any(e => e.State == EntityState.Modified ||
                        e.State == EntityState.Added || e.State == EntityState.Deleted);
        }
    }
}
