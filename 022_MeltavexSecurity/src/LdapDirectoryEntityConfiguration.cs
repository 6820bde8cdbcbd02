/*
 * Maps LDAP directory settings from the shared.vw_ldap_directories view as a keyless entity,
 * naming each column and its PostgreSQL type. The settings cover the server address and port, the
 * bind and search DNs, the attribute names used to read users and groups, and an optional
 * secondary server. Because the entity has no key, it can be queried but is not change-tracked or
 * saved through SaveChanges.
 */
namespace Meltavex.Security;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

internal class LdapDirectoryEntityConfiguration : IEntityTypeConfiguration<LdapDirectoryEntity>
{
    public void Configure(EntityTypeBuilder<LdapDirectoryEntity> builder)
    {
        // With HasNoKey, ID is an ordinary column and not an identity, so rows with equal IDs come
        // back as separate objects.
        builder.ToView("vw_ldap_directories", "shared").HasNoKey();
        builder.Property(lde => lde.ID).HasColumnName("id").HasColumnType("int4").IsRequired();
        builder.Property(lde => lde.ServerAddress).HasColumnName("server_address").HasColumnType("citext").IsRequired();
        // The port is stored as citext, not as an integer, so any numeric use of it depends on
        // converting the string; the secondary port works the same way.
        builder.Property(lde => lde.ServerPort).HasColumnName("server_port").HasColumnType("citext").IsRequired();
        builder.Property(lde => lde.UserDN).HasColumnName("user_dn").HasColumnType("citext").IsRequired();
        builder.Property(lde => lde.BaseSearchDN).HasColumnName("base_search_dn").HasColumnType("citext").IsRequired();
        builder.Property(lde => lde.DisplayName).HasColumnName("display_name").HasColumnType("citext").IsRequired();
        // No value converter is set here, so the int4 value reaches the property unchanged through
        // the property's own type.
        builder.Property(lde => lde.AuthenticationType).HasColumnName("authentication_type").HasColumnType("int4").IsRequired();
        // timestamp is PostgreSQL's type without time zone, so the stored value itself does not
        // record that it is UTC.
        builder.Property(lde => lde.ModifiedTimeUTC).HasColumnName("modified_time_utc").HasColumnType("timestamp").IsRequired();
        builder.Property(lde => lde.GroupObjectClasses).HasColumnName("group_object_classes").HasColumnType("citext");
        builder.Property(lde => lde.GroupUidAttribute).HasColumnName("group_uid_attribute").HasColumnType("citext");
        builder.Property(lde => lde.GroupScope).HasColumnName("group_scope").HasColumnType("citext");
        builder.Property(lde => lde.UserSecurityId).HasColumnName("user_security_id").HasColumnType("citext");
        builder.Property(lde => lde.UserAccountNameAttribute).HasColumnName("user_account_name_attribute").HasColumnType("citext");
        builder.Property(lde => lde.UserNameAttribute).HasColumnName("user_name_attribute").HasColumnType("citext");
        builder.Property(lde => lde.UserGroupMembershipAttribute).HasColumnName("user_group_membership_attribute").HasColumnType("citext");
        builder.Property(lde => lde.UserEmailAttribute).HasColumnName("user_email_attribute").HasColumnType("citext");
        builder.Property(lde => lde.UserBusinessphoneAttribute).HasColumnName("user_businessphone_attribute").HasColumnType("citext");
        builder.Property(lde => lde.UserScope).HasColumnName("user_scope").HasColumnType("citext");
        // HasDefaultValueSql gives the expression False as the column default in generated schema;
        // it does not change values read from the view.
        builder.Property(lde => lde.UseSsl).HasColumnName("use_ssl").HasColumnType("bool").IsRequired().HasDefaultValueSql("False");
        builder.Property(lde => lde.UserBaseSearchDN).HasColumnName("user_base_search_dn").HasColumnType("citext");
        builder.Property(lde => lde.UserDistinguishedNameAttribute).HasColumnName("user_distinguished_name_attribute").HasColumnType("citext");
        // The secondary address and port are optional, unlike the primary pair above, which are
        // marked required.
        builder.Property(lde => lde.SecondaryServerAddress).HasColumnName("secondary_server_address").HasColumnType("citext");
        builder.Property(lde => lde.SecondaryServerPort).HasColumnName("secondary_server_port").HasColumnType("citext");
    }
}
