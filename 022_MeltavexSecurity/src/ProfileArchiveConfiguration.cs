/*
 * Maps the keyless shared.vw_profile_archive view, which holds a user's property values for each
 * product as raw bytes, together with the day they were archived.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security;

internal class ProfileArchiveConfiguration : IEntityTypeConfiguration<ProfileArchive>
{
    public void Configure(EntityTypeBuilder<ProfileArchive> builder)
    {
        _ = builder.ToView("vw_profile_archive", "shared").HasNoKey();
        _ = builder.Property(pa => pa.UserId).HasColumnName("user_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(pa => pa.ProductId).HasColumnName("product_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(pa => pa.PropertyName).HasColumnName("property_name").HasColumnType("citext").IsRequired();
        // bytea keeps the values as an uninterpreted byte array, and the column is allowed to be
        // null.
        _ = builder.Property(pa => pa.PropertyValuesBinary).HasColumnName("property_values_binary").HasColumnType("bytea");
        // The date type holds only the calendar day, with no time of day.
        _ = builder.Property(pa => pa.ArchiveDate).HasColumnName("archive_date").HasColumnType("date").IsRequired();
    }
}
