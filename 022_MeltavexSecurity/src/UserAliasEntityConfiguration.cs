/*
 * Maps UserAliasEntity onto the keyless shared.vw_user_aliases view, exposing per-user names,
 * contact details, login dates and status flags for query-only reads. Text columns use citext, so
 * equality filters on them compare case-insensitively in PostgreSQL. Flags are bool and dates are
 * timestamp without time zone. Rows are not tracked, so changes made to these objects are never
 * written back through SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security
{
    internal class UserAliasEntityConfiguration : IEntityTypeConfiguration<UserAliasEntity>
    {
        public void Configure(EntityTypeBuilder<UserAliasEntity> builder)
        {
            builder.ToView(name: "vw_user_aliases", schema: "shared")
                   .HasNoKey();

            // UserID is a 32-bit int4 column.
            builder.Property(uae => uae.UserID)
                   .HasColumnName("user_id")
                   .HasColumnType("int4")
                   .IsRequired();

            // UserName and Alias are separate required citext columns, so a lookup for "JSmith"
            // matches a stored "jsmith" in either one.
            builder.Property(uae => uae.UserName)
                   .HasColumnName("user_name")
                   .HasColumnType("citext")
                   .IsRequired();

            builder.Property(uae => uae.Alias)
                   .HasColumnName("alias")
                   .HasColumnType("citext")
                   .IsRequired();

            builder.Property(uae => uae.Anonymous)
                   .HasColumnName("anonymous")
                   .HasColumnType("bool")
                   .IsRequired();

            builder.Property(uae => uae.FirstName)
                   .HasColumnName("first_name")
                   .HasColumnType("citext")
                   .IsRequired();

            builder.Property(uae => uae.LastName)
                   .HasColumnName("last_name")
                   .HasColumnType("citext")
                   .IsRequired();

            // HomePhone, WorkPhone, Domain and Email are the text columns left without IsRequired,
            // so whether they can be null follows their CLR property types.
            builder.Property(uae => uae.HomePhone)
                   .HasColumnName("home_phone")
                   .HasColumnType("citext");

            builder.Property(uae => uae.WorkPhone)
                   .HasColumnName("work_phone")
                   .HasColumnType("citext");

            builder.Property(uae => uae.Domain)
                   .HasColumnName("domain")
                   .HasColumnType("citext");

            builder.Property(uae => uae.Email)
                   .HasColumnName("email")
                   .HasColumnType("citext");

            // These flags are required bool columns read straight into the entity, with no value
            // conversion added by the mapping.
            builder.Property(uae => uae.UseADAuthentication)
                   .HasColumnName("use_ad_authentication")
                   .HasColumnType("bool")
                   .IsRequired();

            builder.Property(uae => uae.IsVisible)
                   .HasColumnName("is_visible")
                   .HasColumnType("bool")
                   .IsRequired();

            builder.Property(uae => uae.NonHumanAccount)
                   .HasColumnName("non_human_account")
                   .HasColumnType("bool")
                   .IsRequired();

            // LastLoginDate and CreatedOnDate are required, but LastPasswordChangedDate is not.
            // Only the password date can come back empty, and only if its CLR type allows null.
            builder.Property(uae => uae.LastLoginDate)
                   .HasColumnName("last_login_date")
                   .HasColumnType("timestamp")
                   .IsRequired();

            builder.Property(uae => uae.LastPasswordChangedDate)
                   .HasColumnName("last_password_changed_date")
                   .HasColumnType("timestamp");

            builder.Property(uae => uae.CreatedOnDate)
                   .HasColumnName("created_on_date")
                   .HasColumnType("timestamp")
                   .IsRequired();

            builder.Property(uae => uae.AccountIsLocked)
                   .HasColumnName("account_is_locked")
                   .HasColumnType("bool")
                   .IsRequired();

            builder.Property(uae => uae.PasswordRequiresChange)
                   .HasColumnName("password_requires_change")
                   .HasColumnType("bool")
                   .IsRequired();

            // AllowAutoLogin and IsVendor follow the same pattern as the other flags, as required
            // bool columns with their snake_case names spelled out explicitly.
            builder.Property(uae => uae.AllowAutoLogin)
                   .HasColumnName("allow_auto_login")
                   .HasColumnType("bool")
                   .IsRequired();

            builder.Property(uae => uae.IsVendor)
                   .HasColumnName("is_vendor")
                   .HasColumnType("bool")
                   .IsRequired();
        }
    }
}
