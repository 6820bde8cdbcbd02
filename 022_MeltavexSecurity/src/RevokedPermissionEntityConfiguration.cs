/*
 * Maps RevokedPermissionEntity onto the keyless shared.vw_revoked_permissions view, so each row
 * pairs a role number with a permission name for query-only reads.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security
{
    internal class RevokedPermissionEntityConfiguration : IEntityTypeConfiguration<RevokedPermissionEntity>
    {
        public void Configure(EntityTypeBuilder<RevokedPermissionEntity> builder)
        {
            builder.ToView(name: "vw_revoked_permissions", schema: "shared")
                   .HasNoKey();

            builder.Property(rpe => rpe.RoleID)
                   .HasColumnName("role_id")
                   .HasColumnType("int4")
                   .IsRequired();

            // citext makes equality filters on permission compare case-insensitively in the
            // database.
            builder.Property(rpe => rpe.Permission)
                   .HasColumnName("permission")
                   .HasColumnType("citext")
                   .IsRequired();
        }
    }
}
