/*
 * Maps pairings of patient groups and medical groups from shared.vw_medical_group_patient_groups,
 * keyed by the pair of ids.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class MedicalGroupPatientGroupEntityConfiguration : IEntityTypeConfiguration<MedicalGroupPatientGroupEntity>
{
    public void Configure(EntityTypeBuilder<MedicalGroupPatientGroupEntity> builder)
    {
        _ = builder.ToView("vw_medical_group_patient_groups", "shared");
        _ = builder.Property(mgpge => mgpge.PatientGroupID).HasColumnName("patient_group_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mgpge => mgpge.PatientGroupName).HasColumnName("patient_group_name").HasColumnType("citext");
        _ = builder.Property(mgpge => mgpge.MedicalGroupID).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mgpge => mgpge.MedicalGroupName).HasColumnName("medical_group_name").HasColumnType("citext").IsRequired();
        // The composite key means a tracked query turns two rows with the same patient group id
        // and medical group id, such as 7 and 3, into one entity instance.
        _ = builder.HasKey(mgpge => new { mgpge.PatientGroupID, mgpge.MedicalGroupID });
    }
}
