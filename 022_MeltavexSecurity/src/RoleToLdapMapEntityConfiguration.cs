/*
 * Maps RoleToLdapMapEntity onto the shared.vw_role_to_ldap_map view, linking a role number to a
 * directory object GUID, a directory number and a modification time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security;

internal class RoleToLdapMapEntityConfiguration : IEntityTypeConfiguration<RoleToLdapMapEntity>
{
    public void Configure(EntityTypeBuilder<RoleToLdapMapEntity> builder)
    {
        // Unlike the other view mappings, this one does not call HasNoKey. EF Core therefore takes
        // the ID property as the key by naming convention, and it tracks the rows that queries
        // return.
        builder.ToView(name: "vw_role_to_ldap_map", schema: "shared");

        builder.Property(rtlme => rtlme.ID)
               .HasColumnName("id")
               .HasColumnType("int4")
               .IsRequired();

        builder.Property(rtlme => rtlme.RoleID)
               .HasColumnName("role_id")
               .HasColumnType("int4")
               .IsRequired();

        builder.Property(rtlme => rtlme.ObjectGuid)
               .HasColumnName("object_guid")
               .HasColumnType("uuid")
               .IsRequired();

        builder.Property(rtlme => rtlme.LdapDirectoryID)
               .HasColumnName("ldap_directory_id")
               .HasColumnType("int4")
               .IsRequired();

        // timestamp carries no time zone, so only the column name marks this value as UTC.
        builder.Property(rtlme => rtlme.ModifiedTimeUTC)
               .HasColumnName("modified_time_utc")
               .HasColumnType("timestamp")
               .IsRequired();
    }
}
