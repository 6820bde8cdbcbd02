/*
 * Maps RoleEntity onto the keyless shared.vw_roles view, exposing product number, role number,
 * name and description as query-only rows that EF Core does not track.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security
{
    internal class RoleEntityConfiguration : IEntityTypeConfiguration<RoleEntity>
    {
        public void Configure(EntityTypeBuilder<RoleEntity> builder)
        {
            builder.ToView(name: "vw_roles", schema: "shared")
                   .HasNoKey();

            builder.Property(re => re.ProductID)
                   .HasColumnName("product_id")
                   .HasColumnType("int4")
                   .IsRequired();

            builder.Property(re => re.RoleID)
                   .HasColumnName("role_id")
                   .HasColumnType("int4")
                   .IsRequired();

            builder.Property(re => re.RoleName)
                   .HasColumnName("role_name")
                   .HasColumnType("citext")
                   .IsRequired();

            // Description is the only column here without IsRequired, so its nullability follows
            // the CLR property type. Like RoleName, it is citext and compares case-insensitively.
            builder.Property(re => re.Description)
                   .HasColumnName("description")
                   .HasColumnType("citext");
        }
    }
}
