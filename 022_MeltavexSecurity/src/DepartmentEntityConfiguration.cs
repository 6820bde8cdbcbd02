/*
 * Exposes the shared.vw_departments view to EF Core as a keyless, read-only entity. Each row
 * carries a department together with its medical group's id and name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class DepartmentEntityConfiguration : IEntityTypeConfiguration<DepartmentEntity>
{
   public void Configure(EntityTypeBuilder<DepartmentEntity> builder)
   {
      builder.ToView("vw_departments", "shared")
         .HasNoKey();
      builder.Property(de => de.DepartmentID).HasColumnName("department_id").HasColumnType("int4").IsRequired();
      builder.Property(de => de.DepartmentName).HasColumnName("department_name").HasColumnType("citext").IsRequired();
      // With no IsRequired call, nullability is left to EF's conventions for the property's CLR
      // type.
      builder.Property(de => de.Description).HasColumnName("description").HasColumnType("citext");
      builder.Property(de => de.MedicalGroupID).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
      builder.Property(de => de.MedicalGroupName).HasColumnName("medical_group_name").HasColumnType("citext").IsRequired();
      builder.Property(de => de.Enabled).HasColumnName("enabled").HasColumnType("bool").IsRequired();
   }
}
