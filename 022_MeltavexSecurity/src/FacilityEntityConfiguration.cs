/*
 * Exposes the shared.vw_facilities view to EF Core as a keyless, read-only entity. It carries the
 * facility identity, contact and address details, two images with their formats, a modification
 * time and a default flag. Each property is bound to a snake_case column with an explicit
 * PostgreSQL type. Only the id, name, ModifiedTime and IsDefault columns are marked required here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class FacilityEntityConfiguration : IEntityTypeConfiguration<FacilityEntity>
{
   public void Configure(EntityTypeBuilder<FacilityEntity> builder)
   {
      builder.ToView("vw_facilities", "shared")
      .HasNoKey();
      // FacilityID is an int4 column, but it is not a configured key for this entity.
      builder.Property(fe => fe.FacilityID).HasColumnName("facility_id").HasColumnType("int4").IsRequired();
      builder.Property(fe => fe.Name).HasColumnName("name").HasColumnType("citext").IsRequired();
      // The descriptive and address fields are citext without IsRequired, so their nullability
      // follows EF's conventions for the property types.
      builder.Property(fe => fe.Description).HasColumnName("description").HasColumnType("citext");
      builder.Property(fe => fe.DefaultPatientGroupID).HasColumnName("default_patient_group_id").HasColumnType("int4");
      builder.Property(fe => fe.ContactName).HasColumnName("contact_name").HasColumnType("citext");
      builder.Property(fe => fe.Address1).HasColumnName("address_1").HasColumnType("citext");
      builder.Property(fe => fe.Address2).HasColumnName("address_2").HasColumnType("citext");
      builder.Property(fe => fe.City).HasColumnName("city").HasColumnType("citext");
      builder.Property(fe => fe.State).HasColumnName("state").HasColumnType("citext");
      builder.Property(fe => fe.Zip).HasColumnName("zip").HasColumnType("citext");
      builder.Property(fe => fe.Phone).HasColumnName("phone").HasColumnType("citext");
      builder.Property(fe => fe.Fax).HasColumnName("fax").HasColumnType("citext");
      builder.Property(fe => fe.Email).HasColumnName("email").HasColumnType("citext");
      builder.Property(fe => fe.WebAddress).HasColumnName("web_address").HasColumnType("citext");
      // bytea holds the raw image bytes. The matching format column says how to interpret them.
      builder.Property(fe => fe.LargeImage).HasColumnName("large_image").HasColumnType("bytea");
      builder.Property(fe => fe.LargeImageFormat).HasColumnName("large_image_format").HasColumnType("citext");
      builder.Property(fe => fe.SmallImage).HasColumnName("small_image").HasColumnType("bytea");
      builder.Property(fe => fe.SmallImageFormat).HasColumnName("small_image_format").HasColumnType("citext");
      builder.Property(fe => fe.ModifiedTime).HasColumnName("modified_time").HasColumnType("timestamp").IsRequired();
      // IsDefault is a required bool, so every row reports an explicit true or false.
      builder.Property(fe => fe.IsDefault).HasColumnName("is_default").HasColumnType("bool").IsRequired();
   }
}
