/*
 * Maps shared.vw_medical_groups_without_facilities as a keyless, query-only set of medical group
 * id and user id pairs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class MedicalGroupsWithoutFacilityEntityConfiguration : IEntityTypeConfiguration<MedicalGroupsWithoutFacilityEntity>
{
    public void Configure(EntityTypeBuilder<MedicalGroupsWithoutFacilityEntity> builder)
    {
        // Without a key EF Core does not track results, so repeated rows come back as separate
        // objects.
        _ = builder.ToView("vw_medical_groups_without_facilities", "shared").HasNoKey();
        _ = builder.Property(mgwfe => mgwfe.MedicalGroupID).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mgwfe => mgwfe.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
    }
}
