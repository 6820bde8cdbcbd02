/*
 * Maps patient groups from shared.vw_patient_groups and keys them by patient_group_id so that
 * query results can be tracked.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class PatientGroupEntityConfiguration : IEntityTypeConfiguration<PatientGroupEntity>
{
    public void Configure(EntityTypeBuilder<PatientGroupEntity> builder)
    {
        _ = builder.ToView("vw_patient_groups", "shared");
        _ = builder.Property(pge => pge.PatientGroupID).HasColumnName("patient_group_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(pge => pge.Name).HasColumnName("name").HasColumnType("citext");
        _ = builder.Property(pge => pge.Description).HasColumnName("description").HasColumnType("citext");
        _ = builder.Property(pge => pge.IsDefault).HasColumnName("is_default").HasColumnType("bool").IsRequired();
        // With PatientGroupID as the key, a tracked query resolves every row with the same id, say
        // 12, to one instance, unlike the keyless views in this namespace.
        _ = builder.HasKey(pge => pge.PatientGroupID);
    }
}
