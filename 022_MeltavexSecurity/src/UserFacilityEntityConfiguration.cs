/*
 * Maps UserFacilityEntity to the user_facilities table in the shared schema with two required
 * integer columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace Meltavex.Security
{
    internal class UserFacilityEntityConfiguration : IEntityTypeConfiguration<UserFacilityEntity>
    {
        public void Configure(EntityTypeBuilder<UserFacilityEntity> builder)
        {
            builder.ToTable("user_facilities", "shared");

            builder.Property(e => e.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
            builder.Property(e => e.FacilityID).HasColumnName("facility_id").HasColumnType("int4").IsRequired();
            // The composite key means each user and facility pair identifies one row, and the same
            // pair cannot be tracked twice.
            builder.HasKey(e => new { e.UserID, e.FacilityID });
        }
    }
}
