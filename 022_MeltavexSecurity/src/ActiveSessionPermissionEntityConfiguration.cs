/*
 * Maps one row per session and permission name from the keyless view vw_active_session_permissions
 * in schema shared, for read-only Entity Framework Core queries.
 */
using Meltavex.Security.Data.Internal;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class ActiveSessionPermissionEntityConfiguration : IEntityTypeConfiguration<ActiveSessionPermissionEntity>
{
    #region Methods
    /// <inheritdoc cref="IEntityTypeConfiguration{TEntity}.Configure(EntityTypeBuilder{TEntity})"/>
    public void Configure(EntityTypeBuilder<ActiveSessionPermissionEntity> builder)
    {
        builder.ToView("vw_active_session_permissions", "shared")
               .HasNoKey();

        // A session appears once per permission, so session_id repeats across rows, which the
        // keyless mapping allows.
        builder.Property(aspe => aspe.SessionID)
               .HasColumnType("uuid")
               .HasColumnName("session_id")
               .IsRequired();

        builder.Property(aspe => aspe.Permission)
               .HasColumnType("citext")
               .HasColumnName("permission")
               .IsRequired();
    }
    #endregion // Methods
} // end class ActiveSessionPermissionEntityConfiguration
