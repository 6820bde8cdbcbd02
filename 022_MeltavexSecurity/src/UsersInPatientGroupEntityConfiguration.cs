/*
 * Maps UsersInPatientGroupEntity onto the users-in-patient-groups view in the shared schema. The
 * group name and description may be null, while IsDefault is a required flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace Meltavex.Security
{
    internal class UsersInPatientGroupEntityConfiguration : IEntityTypeConfiguration<UsersInPatientGroupEntity>
    {
        public void Configure(EntityTypeBuilder<UsersInPatientGroupEntity> builder)
        {
            builder.ToView("vw_users_in_patient_groups", "shared");

            builder.Property(uipge => uipge.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
            builder.Property(uipge => uipge.PatientGroupID).HasColumnName("patient_group_id").HasColumnType("int4").IsRequired();
            builder.Property(uipge => uipge.PatientGroupName).HasColumnName("patient_group_name").HasColumnType("citext");
            builder.Property(uipge => uipge.Description).HasColumnName("description").HasColumnType("citext");
            builder.Property(uipge => uipge.IsDefault).HasColumnName("is_default").HasColumnType("bool").IsRequired();
            // Although the source is a view, this composite key lets EF Core track rows. It also
            // treats two rows with the same user and patient group as one entity.
            builder.HasKey(uipge => new { uipge.UserID, uipge.PatientGroupID });
        }
    }
}
