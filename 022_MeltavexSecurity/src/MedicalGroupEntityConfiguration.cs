/*
 * Maps medical groups from the shared.vw_medical_groups view as a keyless type, using citext for
 * the name, description and tenant filter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class MedicalGroupEntityConfiguration : IEntityTypeConfiguration<MedicalGroupEntity>
{
    public void Configure(EntityTypeBuilder<MedicalGroupEntity> builder)
    {
        // HasNoKey makes these rows query-only: EF Core never tracks them, so they cannot be
        // inserted, updated or deleted through the context.
        _ = builder.ToView("vw_medical_groups", "shared").HasNoKey();
        _ = builder.Property(mge => mge.MedicalGroupID).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(mge => mge.MedicalGroupName).HasColumnName("medical_group_name").HasColumnType("citext").IsRequired();
        _ = builder.Property(mge => mge.Description).HasColumnName("description").HasColumnType("citext");
        _ = builder.Property(mge => mge.TenantFilter).HasColumnName("tenant_filter").HasColumnType("citext");
    }
}
