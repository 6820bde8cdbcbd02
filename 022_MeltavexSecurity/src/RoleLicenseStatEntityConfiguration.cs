/*
 * Maps RoleLicenseStatEntity onto the keyless shared.vw_role_license_stats view. Each read-only
 * row holds a session count together with a role, product and report date, plus the product's
 * names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security
{
    internal class RoleLicenseStatEntityConfiguration : IEntityTypeConfiguration<RoleLicenseStatEntity>
    {
        public void Configure(EntityTypeBuilder<RoleLicenseStatEntity> builder)
        {
            builder.ToView(name: "vw_role_license_stats", schema: "shared")
                   .HasNoKey();

            builder.Property(rlse => rlse.RoleID)
                   .HasColumnName("role_id")
                   .HasColumnType("int4")
                   .IsRequired();

            builder.Property(rlse => rlse.RoleName)
                   .HasColumnName("role_name")
                   .HasColumnType("citext")
                   .IsRequired();

            builder.Property(rlse => rlse.ProductID)
                   .HasColumnName("product_id")
                   .HasColumnType("int4")
                   .IsRequired();
            
            // report_date is a timestamp without time zone, so the date read carries no offset.
            builder.Property(rlse => rlse.ReportDate)
                   .HasColumnName("report_date")
                   .HasColumnType("timestamp")
                   .IsRequired();

            // int4 is a 32-bit column, so SessionCount fits the range of a C# int.
            builder.Property(rlse => rlse.SessionCount)
                   .HasColumnName("session_count")
                   .HasColumnType("int4")
                   .IsRequired();

            builder.Property(rlse => rlse.ProductName)
                   .HasColumnName("product_name")
                   .HasColumnType("citext")
                   .IsRequired();

            // ShortName is the only column not marked required, so its nullability follows the CLR
            // property type.
            builder.Property(rlse => rlse.ShortName)
                   .HasColumnName("short_name")
                   .HasColumnType("citext");
        }
    }
}
