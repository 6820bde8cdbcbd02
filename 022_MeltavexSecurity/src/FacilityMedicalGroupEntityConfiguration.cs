/*
 * Maps the facility and medical group entity onto the PostgreSQL view vw_facility_medical_groups
 * in the shared schema for Entity Framework Core. It gives each property a column name and a
 * database type. EF Core runs Configure while it builds the model, so every query on this entity
 * uses these names and types.
 */
namespace Meltavex.Security;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

internal class FacilityMedicalGroupEntityConfiguration : IEntityTypeConfiguration<FacilityMedicalGroupEntity>
{
    public void Configure(EntityTypeBuilder<FacilityMedicalGroupEntity> builder)
    {
        // Because this is mapped to a view rather than a table, EF reads from
        // vw_facility_medical_groups, and migrations do not create it as a table.
        builder.ToView("vw_facility_medical_groups", "shared");
        builder.Property(fmge => fmge.FacilityID).HasColumnName("facility_id").HasColumnType("int4").IsRequired();
        // citext is PostgreSQL's case-insensitive text type, so equality filters on this column
        // and the other citext columns ignore letter case in the database.
        builder.Property(fmge => fmge.Name).HasColumnName("name").HasColumnType("citext").IsRequired();
        builder.Property(fmge => fmge.Description).HasColumnName("description").HasColumnType("citext");
        builder.Property(fmge => fmge.DefaultPatientGroupID).HasColumnName("default_patient_group_id").HasColumnType("int4");
        builder.Property(fmge => fmge.ContactName).HasColumnName("contact_name").HasColumnType("citext");
        builder.Property(fmge => fmge.Address1).HasColumnName("address_1").HasColumnType("citext");
        builder.Property(fmge => fmge.Address2).HasColumnName("address_2").HasColumnType("citext");
        builder.Property(fmge => fmge.City).HasColumnName("city").HasColumnType("citext");
        builder.Property(fmge => fmge.State).HasColumnName("state").HasColumnType("citext");
        builder.Property(fmge => fmge.Zip).HasColumnName("zip").HasColumnType("citext");
        builder.Property(fmge => fmge.Phone).HasColumnName("phone").HasColumnType("citext");
        builder.Property(fmge => fmge.Fax).HasColumnName("fax").HasColumnType("citext");
        builder.Property(fmge => fmge.Email).HasColumnName("email").HasColumnType("citext");
        builder.Property(fmge => fmge.WebAddress).HasColumnName("web_address").HasColumnType("citext");
        // The image is read as raw bytea bytes, and its format is kept as text in the separate
        // large_image_format column; the small image follows the same pattern.
        builder.Property(fmge => fmge.LargeImage).HasColumnName("large_image").HasColumnType("bytea");
        builder.Property(fmge => fmge.LargeImageFormat).HasColumnName("large_image_format").HasColumnType("citext");
        builder.Property(fmge => fmge.SmallImage).HasColumnName("small_image").HasColumnType("bytea");
        builder.Property(fmge => fmge.SmallImageFormat).HasColumnName("small_image_format").HasColumnType("citext");
        builder.Property(fmge => fmge.ModifiedTime).HasColumnName("modified_time").HasColumnType("timestamp").IsRequired();
        builder.Property(fmge => fmge.IsDefault).HasColumnName("is_default").HasColumnType("bool").IsRequired();
        builder.Property(fmge => fmge.MedicalGroupID).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
        builder.Property(fmge => fmge.MedicalGroupName).HasColumnName("medical_group_name").HasColumnType("citext").IsRequired();
        // The key is the pair of facility and medical group, so a facility appears once for each
        // group. For example, facility 5 in groups 1 and 2 gives two distinct entities, while two
        // view rows with the same pair would resolve to one instance in a tracking query.
        builder.HasKey(fmge => new { fmge.FacilityID, fmge.MedicalGroupID });
    }
}
