/*
 * Maps RoleOptionEntity onto the keyless shared.vw_role_options view, reading a session timeout
 * alongside its role number in each query-only row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security
{
    internal class RoleOptionEntityConfiguration : IEntityTypeConfiguration<RoleOptionEntity>
    {
        public void Configure(EntityTypeBuilder<RoleOptionEntity> builder)
        {
            builder.ToView(name: "vw_role_options", schema: "shared")
                   .HasNoKey();

            builder.Property(roe => roe.RoleID)
                   .HasColumnName("role_id")
                   .HasColumnType("int4")
                   .IsRequired();

            // The mapping fixes session_timeout only as a required 32-bit integer and sets no unit
            // for it.
            builder.Property(roe => roe.SessionTimeout)
                   .HasColumnName("session_timeout")
                   .HasColumnType("int4")
                   .IsRequired();
        }
    }
}
