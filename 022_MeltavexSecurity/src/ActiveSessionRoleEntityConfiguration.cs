/*
 * Maps the roles held by each active session, together with the role's product, from the keyless
 * view vw_active_session_roles in schema shared. Entity Framework Core reads these rows for
 * queries only, and nothing is written back.
 */
using Meltavex.Security.Data.Internal;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class ActiveSessionRoleEntityConfiguration : IEntityTypeConfiguration<ActiveSessionRoleEntity>
{
    #region Methods
    /// <inheritdoc cref="IEntityTypeConfiguration{TEntity}.Configure(EntityTypeBuilder{TEntity})"/>
    public void Configure(EntityTypeBuilder<ActiveSessionRoleEntity> builder)
    {
        builder.ToView("vw_active_session_roles", "shared")
               .HasNoKey();

        // session_id repeats once for each role of the session, so no single column here can act
        // as a key.
        builder.Property(asre => asre.SessionID)
               .HasColumnType("uuid")
               .HasColumnName("session_id")
               .IsRequired();

        builder.Property(asre => asre.RoleID)
               .HasColumnType("int4")
               .HasColumnName("role_id")
               .IsRequired();

        builder.Property(asre => asre.RoleName)
               .HasColumnType("citext")
               .HasColumnName("role_name")
               .IsRequired();

        builder.Property(asre => asre.ProductName)
               .HasColumnType("citext")
               .HasColumnName("product_name")
               .IsRequired();

        builder.Property(asre => asre.ProductID)
               .HasColumnType("int4")
               .HasColumnName("product_id")
               .IsRequired();

        // short_name is the only column in this mapping not marked required. As a citext column it
        // compares case-insensitively in PostgreSQL.
        builder.Property(asre => asre.ShortName)
               .HasColumnType("citext")
               .HasColumnName("short_name");
    }
    #endregion // Methods
} // end class ActiveSessionRoleEntityConfiguration
