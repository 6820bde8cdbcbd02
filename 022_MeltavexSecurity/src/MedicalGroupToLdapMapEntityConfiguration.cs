/*
 * Maps medical-group-to-LDAP links from shared.vw_medical_group_to_ldap_map, with a uuid object
 * GUID and a timestamp of the last change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security;

internal class MedicalGroupToLdapMapEntityConfiguration : IEntityTypeConfiguration<MedicalGroupToLdapMapEntity>
{
    public void Configure(EntityTypeBuilder<MedicalGroupToLdapMapEntity> builder)
    {
        // Neither HasKey nor HasNoKey is called, so EF Core's convention of taking the property
        // named Id as the key applies, and the int4 id column identifies each row.
        _ = builder.ToView("vw_medical_group_to_ldap_map", "shared");
        _ = builder.Property(mgtlme => mgtlme.Id).HasColumnName("id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mgtlme => mgtlme.MedicalGroupId).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mgtlme => mgtlme.ObjectGuid).HasColumnName("object_guid").HasColumnType("uuid").IsRequired();
        _ = builder.Property(mgtlme => mgtlme.LdapDirectoryId).HasColumnName("ldap_directory_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mgtlme => mgtlme.ModifiedTimeUtc).HasColumnName("modified_time_utc").HasColumnType("timestamp").IsRequired();
    }
}
