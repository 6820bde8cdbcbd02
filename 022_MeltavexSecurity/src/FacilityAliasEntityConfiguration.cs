/*
 * Exposes the shared.vw_facility_aliases view to EF Core as a keyless, read-only entity. It uses
 * the same facility columns as the vw_facilities mapping, with an added required alias column.
 * Every column is bound to an explicit PostgreSQL store type. citext is used for text, bytea for
 * images, int4 for ids and a zone-less timestamp for ModifiedTime.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;
internal class FacilityAliasEntityConfiguration : IEntityTypeConfiguration<FacilityAliasEntity>
{
   public void Configure(EntityTypeBuilder<FacilityAliasEntity> builder)
   {
      builder.ToView("vw_facility_aliases", "shared")
         .HasNoKey();
      builder.Property(fae => fae.FacilityID).HasColumnName("facility_id").HasColumnType("int4").IsRequired();
      // Alias is citext, so database-side lookups by alias ignore letter case.
      builder.Property(fae => fae.Alias).HasColumnName("alias").HasColumnType("citext").IsRequired();
      builder.Property(fae => fae.Name).HasColumnName("name").HasColumnType("citext").IsRequired();
      builder.Property(fae => fae.Description).HasColumnName("description").HasColumnType("citext");
      // This column is left optional, so a facility may have no default patient group id.
      builder.Property(fae => fae.DefaultPatientGroupID).HasColumnName("default_patient_group_id").HasColumnType("int4");
      builder.Property(fae => fae.ContactName).HasColumnName("contact_name").HasColumnType("citext");
      builder.Property(fae => fae.Address1).HasColumnName("address_1").HasColumnType("citext");
      builder.Property(fae => fae.Address2).HasColumnName("address_2").HasColumnType("citext");
      builder.Property(fae => fae.City).HasColumnName("city").HasColumnType("citext");
      builder.Property(fae => fae.State).HasColumnName("state").HasColumnType("citext");
      builder.Property(fae => fae.Zip).HasColumnName("zip").HasColumnType("citext");
      builder.Property(fae => fae.Phone).HasColumnName("phone").HasColumnType("citext");
      builder.Property(fae => fae.Fax).HasColumnName("fax").HasColumnType("citext");
      builder.Property(fae => fae.Email).HasColumnName("email").HasColumnType("citext");
      builder.Property(fae => fae.WebAddress).HasColumnName("web_address").HasColumnType("citext");
      // bytea maps a byte array. Each image is paired with a separate format column, since the
      // bytes carry no declared type here.
      builder.Property(fae => fae.LargeImage).HasColumnName("large_image").HasColumnType("bytea");
      builder.Property(fae => fae.LargeImageFormat).HasColumnName("large_image_format").HasColumnType("citext");
      builder.Property(fae => fae.SmallImage).HasColumnName("small_image").HasColumnType("bytea");
      builder.Property(fae => fae.SmallImageFormat).HasColumnName("small_image_format").HasColumnType("citext");
      // This column is required, but its timestamp type has no time zone, so whatever offset the
      // values had is not stored.
      builder.Property(fae => fae.ModifiedTime).HasColumnName("modified_time").HasColumnType("timestamp").IsRequired();
      builder.Property(fae => fae.IsDefault).HasColumnName("is_default").HasColumnType("bool").IsRequired();
   }
}
