/*
 * Maps LDAP directory credentials from shared.vw_ldap_directory_passwords, giving the password,
 * salt and encryption format as optional text and the modification time as a required timestamp.
 */
namespace Meltavex.Security;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

internal class LdapDirectoryPasswordEntityConfiguration : IEntityTypeConfiguration<LdapDirectoryPasswordEntity>
{
    public void Configure(EntityTypeBuilder<LdapDirectoryPasswordEntity> builder)
    {
        builder.ToView("vw_ldap_directory_passwords", "shared");
        // No key is declared and HasNoKey is not called, so EF's key convention applies, and it
        // matches a property named ID.
        builder.Property(ldpe => ldpe.ID).HasColumnName("id").HasColumnType("int4").IsRequired();
        builder.Property(ldpe => ldpe.Password).HasColumnName("password").HasColumnType("citext");
        builder.Property(ldpe => ldpe.Salt).HasColumnName("salt").HasColumnType("citext");
        builder.Property(ldpe => ldpe.EncryptionFormat).HasColumnName("encryption_format").HasColumnType("citext");
        builder.Property(ldpe => ldpe.ModifiedTimeUTC).HasColumnName("modified_time_utc").HasColumnType("timestamp").IsRequired();
    }
}
