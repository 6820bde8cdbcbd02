/*
 * Maps RoleGroupEntity onto the keyless shared.vw_role_groups view, where each row ties a group
 * name to a role number, role name and product number and is read without change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security
{
    internal class RoleGroupEntityConfiguration : IEntityTypeConfiguration<RoleGroupEntity>
    {
        public void Configure(EntityTypeBuilder<RoleGroupEntity> builder)
        {
            builder.ToView(name: "vw_role_groups", schema: "shared")
                   .HasNoKey();

            // Both name columns are citext, so a LINQ filter such as GroupName == "Admins" becomes
            // SQL that also matches a stored "admins".
            builder.Property(rge => rge.GroupName)
                   .HasColumnName("group_name")
                   .HasColumnType("citext")
                   .IsRequired();

            builder.Property(rge => rge.RoleID)
                   .HasColumnName("role_id")
                   .HasColumnType("int4")
                   .IsRequired();

            builder.Property(rge => rge.RoleName)
                   .HasColumnName("role_name")
                   .HasColumnType("citext")
                   .IsRequired();
            
            builder.Property(rge => rge.ProductID)
                   .HasColumnName("product_id")
                   .HasColumnType("int4")
                   .IsRequired();
        }
    }
}
