/*
 * Maps session counts per user, IP address and product onto the keyless view
 * vw_active_session_licensing in schema shared. Entity Framework Core reads these rows for queries
 * only.
 */
using Meltavex.Security.Data.Internal;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;


namespace Meltavex.Security;

internal class ActiveSessionLicensingEntityConfiguration : IEntityTypeConfiguration<ActiveSessionLicensingEntity>
{
    #region Methods
    /// <inheritdoc cref="IEntityTypeConfiguration{TEntity}.Configure(EntityTypeBuilder{TEntity})"/>
    public void Configure(EntityTypeBuilder<ActiveSessionLicensingEntity> builder)
    {
        builder.ToView("vw_active_session_licensing", "shared")
               .HasNoKey();

        builder.Property(asle => asle.UserID)
               .HasColumnType("int4")
               .HasColumnName("user_id")
               .IsRequired();

        builder.Property(asle => asle.IPAddress)
               .HasColumnType("citext")
               .HasColumnName("ip_address")
               .IsRequired();

        builder.Property(asle => asle.ProductID)
               .HasColumnType("int4")
               .HasColumnName("product_id")
               .IsRequired();

        // sessions is int8, a 64-bit integer, so the property's type must hold that range. It is
        // the only column in this mapping not marked required.
        builder.Property(asle => asle.Sessions)
               .HasColumnType("int8")
               .HasColumnName("sessions");
    }
    #endregion // Methods
}
