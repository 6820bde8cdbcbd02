/*
 * Maps the certificate entity to the shared.authentication_certificates table for EF Core. Each
 * property is bound to a snake_case PostgreSQL column with an explicit store type. The mapping
 * takes effect when the model is built, once this configuration has been applied to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security;

internal class AuthenticationCertificateEntityConfiguration : IEntityTypeConfiguration<AuthenticationCertificateEntity>
{
    public void Configure(EntityTypeBuilder<AuthenticationCertificateEntity> builder)
    {
        builder.ToTable("authentication_certificates", "shared");

        // ValueGeneratedOnAdd lets the database produce the id on insert, so EF reads the
        // generated value back after saving. int4 caps ids at 2,147,483,647.
        builder.Property(ac => ac.CertificateID).HasColumnName("id").HasColumnType("int4").IsRequired().ValueGeneratedOnAdd();

        builder.Property(ac => ac.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();

        // citext is PostgreSQL's case-insensitive text, so database-side comparisons on this and
        // the other citext columns ignore case.
        builder.Property(ac => ac.Subject).HasColumnName("subject").HasColumnType("citext").IsRequired();

        builder.Property(ac => ac.SerialNo).HasColumnName("serial_no").HasColumnType("citext").IsRequired();

        builder.Property(ac => ac.PublicKey).HasColumnName("public_key").HasColumnType("citext").IsRequired();

        builder.Property(ac => ac.Thumbprint).HasColumnName("thumbprint").HasColumnType("citext").IsRequired();

        builder.Property(ac => ac.Issuer).HasColumnName("issuer").HasColumnType("citext").IsRequired();

        // IsRequired(false) makes both validity bounds nullable. The column stores no offset, so
        // the UTC meaning is carried only by the values written.
        builder.Property(ac => ac.NotBeforeUtc).HasColumnName("not_before_utc").HasColumnType("timestamp without time zone").IsRequired(false);

        builder.Property(ac => ac.NotAfterUtc).HasColumnName("not_after_utc").HasColumnType("timestamp without time zone").IsRequired(false);

        // CertificateID is the primary key, which lets EF track, update and delete rows by it.
        builder.HasKey(ac => ac.CertificateID);
    }
}
