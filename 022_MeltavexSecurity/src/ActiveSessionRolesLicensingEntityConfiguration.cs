/*
 * Maps session counts grouped by IP address, product and role from the keyless view
 * vw_active_session_roles_licensing in schema shared, for read-only Entity Framework Core queries.
 */
using Meltavex.Security.Data.Internal;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class ActiveSessionRolesLicensingEntityConfiguration : IEntityTypeConfiguration<ActiveSessionRolesLicensingEntity>
{
    #region Methods
    /// <inheritdoc cref="IEntityTypeConfiguration{TEntity}.Configure(EntityTypeBuilder{TEntity})"/>
    public void Configure(EntityTypeBuilder<ActiveSessionRolesLicensingEntity> builder)
    {
        builder.ToView("vw_active_session_roles_licensing", "shared")
               .HasNoKey();

        // The property here is spelled IpAddress, unlike IPAddress in the other session mappings,
        // but it reads the same ip_address column.
        builder.Property(asrle => asrle.IpAddress)
               .HasColumnType("citext")
               .HasColumnName("ip_address")
               .IsRequired();

        builder.Property(asrle => asrle.ProductID)
               .HasColumnType("int4")
               .HasColumnName("product_id")
               .IsRequired();

        builder.Property(asrle => asrle.RoleID)
               .HasColumnType("int4")
               .HasColumnName("role_id")
               .IsRequired();

        // sessions is int8 and optional, so the property's type must take a 64-bit count.
        builder.Property(asrle => asrle.Sessions)
               .HasColumnType("int8")
               .HasColumnName("sessions");
    }
    #endregion // Methods
}
