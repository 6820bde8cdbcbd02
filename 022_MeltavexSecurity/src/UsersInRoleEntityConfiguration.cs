/*
 * Maps UsersInRoleEntity onto the users-in-roles view in the shared schema, giving each row a
 * user's ID and name parts, a role, and the product it belongs to.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace Meltavex.Security
{
    internal class UsersInRoleEntityConfiguration : IEntityTypeConfiguration<UsersInRoleEntity>
    {
        public void Configure(EntityTypeBuilder<UsersInRoleEntity> builder)
        {
            builder.ToView("vw_users_in_roles", "shared");

            builder.Property(uire => uire.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
            builder.Property(uire => uire.UserName).HasColumnName("user_name").HasColumnType("citext").IsRequired();
            builder.Property(uire => uire.RoleID).HasColumnName("role_id").HasColumnType("int4").IsRequired();
            builder.Property(uire => uire.RoleName).HasColumnName("role_name").HasColumnType("citext").IsRequired();
            builder.Property(uire => uire.ProductName).HasColumnName("product_name").HasColumnType("citext").IsRequired();
            builder.Property(uire => uire.ProductID).HasColumnName("product_id").HasColumnType("int4").IsRequired();
            builder.Property(uire => uire.LastName).HasColumnName("last_name").HasColumnType("citext").IsRequired();
            builder.Property(uire => uire.FirstName).HasColumnName("first_name").HasColumnType("citext").IsRequired();
            // FullName uses plain text rather than citext, so database comparisons on it are
            // case-sensitive. FullName and ShortName are the only optional columns.
            builder.Property(uire => uire.FullName).HasColumnName("full_name").HasColumnType("text");
            builder.Property(uire => uire.ShortName).HasColumnName("short_name").HasColumnType("citext");
            // The key covers only user and role, so ProductID is not part of identity. Two rows
            // with the same user and role but different products would resolve to one tracked
            // entity.
            builder.HasKey(uire => new { uire.UserID, uire.RoleID });
        }
    }
}
