/*
 * Maps UserEntity onto the user view in the shared schema, binding each property to its snake_case
 * column and its PostgreSQL column type. Properties marked IsRequired are non-nullable in the
 * model. The phone, domain and email fields, the password-change date and the last four text
 * fields may be null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace Meltavex.Security
{
    internal class UserEntityConfiguration : IEntityTypeConfiguration<UserEntity>
    {
        public void Configure(EntityTypeBuilder<UserEntity> builder)
        {
            // HasNoKey makes the entity keyless. EF Core returns its rows from queries but does
            // not track them, so changes cannot be saved through SaveChanges and duplicate rows
            // are not merged.
            builder.ToView("vw_users", "shared").HasNoKey();

            builder.Property(ue => ue.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
            // citext is PostgreSQL's case-insensitive text type, so comparisons on user names done
            // in the database ignore case; for example, 'Admin' matches 'admin'.
            builder.Property(ue => ue.UserName).HasColumnName("user_name").HasColumnType("citext").IsRequired();
            builder.Property(ue => ue.Anonymous).HasColumnName("anonymous").HasColumnType("bool").IsRequired();
            builder.Property(ue => ue.FirstName).HasColumnName("first_name").HasColumnType("citext").IsRequired();
            builder.Property(ue => ue.LastName).HasColumnName("last_name").HasColumnType("citext").IsRequired();
            builder.Property(ue => ue.HomePhone).HasColumnName("home_phone").HasColumnType("citext");
            builder.Property(ue => ue.WorkPhone).HasColumnName("work_phone").HasColumnType("citext");
            builder.Property(ue => ue.Domain).HasColumnName("domain").HasColumnType("citext");
            builder.Property(ue => ue.Email).HasColumnName("email").HasColumnType("citext");
            builder.Property(ue => ue.UseADAuthentication).HasColumnName("use_ad_authentication").HasColumnType("bool").IsRequired();
            builder.Property(ue => ue.IsVisible).HasColumnName("is_visible").HasColumnType("bool").IsRequired();
            builder.Property(ue => ue.NonHumanAccount).HasColumnName("non_human_account").HasColumnType("bool").IsRequired();
            // timestamp is PostgreSQL's type without time zone, so values are stored with no
            // offset.
            builder.Property(ue => ue.LastLoginDate).HasColumnName("last_login_date").HasColumnType("timestamp").IsRequired();
            builder.Property(ue => ue.LastPasswordChangedDate).HasColumnName("last_password_changed_date").HasColumnType("timestamp");
            builder.Property(ue => ue.CreatedOnDate).HasColumnName("created_on_date").HasColumnType("timestamp").IsRequired();
            builder.Property(ue => ue.AccountIsLocked).HasColumnName("account_is_locked").HasColumnType("bool").IsRequired();
            builder.Property(ue => ue.PasswordRequiresChange).HasColumnName("password_requires_change").HasColumnType("bool").IsRequired();
            builder.Property(ue => ue.AllowAutoLogin).HasColumnName("allow_auto_login").HasColumnType("bool").IsRequired();
            builder.Property(ue => ue.IsVendor).HasColumnName("is_vendor").HasColumnType("bool").IsRequired();
            builder.Property(ue => ue.IsLDAPUser).HasColumnName("is_ldap_user").HasColumnType("bool").IsRequired();
            // The property is named SecurityID but its column is sid, and raw SQL against the view
            // must use the column name.
            builder.Property(ue => ue.SecurityID).HasColumnName("sid").HasColumnType("citext");
            builder.Property(ue => ue.SecondFactorData).HasColumnName("second_factor_data").HasColumnType("citext");
            builder.Property(ue => ue.OID).HasColumnName("oid").HasColumnType("citext");
            builder.Property(ue => ue.AccountType).HasColumnName("account_type").HasColumnType("citext");
        }
    }
}
