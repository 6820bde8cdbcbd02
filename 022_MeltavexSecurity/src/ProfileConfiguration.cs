/*
 * Maps the Profile entity onto the keyless shared.vw_profile view, so EF Core reads its rows
 * without change tracking and never writes them back through SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security;

internal class ProfileConfiguration : IEntityTypeConfiguration<Meltavex.Security.Data.Internal.Profile>
{
    public void Configure(EntityTypeBuilder<Meltavex.Security.Data.Internal.Profile> builder)
    {
        builder.ToView(name: "vw_profile", schema: "shared")
               .HasNoKey();

        builder.Property(p => p.UserId)
               .HasColumnName("user_id")
               .HasColumnType("int4")
               .IsRequired();

        builder.Property(p => p.ProductId)
               .HasColumnName("product_id")
               .HasColumnType("int4")
               .IsRequired();

        builder.Property(p => p.PropertyName)
               .HasColumnName("property_name")
               .HasColumnType("citext")
               .IsRequired();

        // The two value columns are not marked required, so whether they can be null follows their
        // CLR property types.
        builder.Property(p => p.PropertyValuesString)
               .HasColumnName("property_values_string")
               .HasColumnType("citext");

        builder.Property(p => p.PropertyValuesBinary)
               .HasColumnName("property_values_binary")
               .HasColumnType("bytea");

        // last_updated_date is a PostgreSQL timestamp without time zone, so the value read carries
        // no offset.
        builder.Property(p => p.LastUpdatedDate)
               .HasColumnName("last_updated_date")
               .HasColumnType("timestamp")
               .IsRequired();
    }
}
