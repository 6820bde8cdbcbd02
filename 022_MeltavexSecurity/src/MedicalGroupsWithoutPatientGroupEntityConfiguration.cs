/*
 * Maps shared.vw_medical_groups_without_patient_groups as keyless pairs of medical group id and
 * user id, read only through queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class MedicalGroupsWithoutPatientGroupEntityConfiguration : IEntityTypeConfiguration<MedicalGroupsWithoutPatientGroupEntity>
{
    public void Configure(EntityTypeBuilder<MedicalGroupsWithoutPatientGroupEntity> builder)
    {
        // HasNoKey rules out change tracking, so these entities cannot be added, changed or
        // removed through the context.
        _ = builder.ToView("vw_medical_groups_without_patient_groups", "shared").HasNoKey();
        _ = builder.Property(mgwpge => mgwpge.MedicalGroupID).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mgwpge => mgwpge.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
    }
}
