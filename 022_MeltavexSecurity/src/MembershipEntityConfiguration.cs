/*
 * Maps the keyless shared.vw_membership view, which links a user id and user name to a product id
 * with an enabled flag, an optional comment and a license flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class MembershipEntityConfiguration : IEntityTypeConfiguration<MembershipEntity>
{
    public void Configure(EntityTypeBuilder<MembershipEntity> builder)
    {
        _ = builder.ToView("vw_membership", "shared").HasNoKey();
        _ = builder.Property(me => me.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(me => me.UserName).HasColumnName("user_name").HasColumnType("citext").IsRequired();
        _ = builder.Property(me => me.ProductID).HasColumnName("product_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(me => me.Comment).HasColumnName("comment").HasColumnType("citext");
        _ = builder.Property(me => me.Enabled).HasColumnName("enabled").HasColumnType("bool").IsRequired();
        // accepted_license is not marked required here, unlike enabled, so the model allows it to
        // be null.
        _ = builder.Property(me => me.AcceptedLicense).HasColumnName("accepted_license").HasColumnType("bool");
    }
}
