/*
 * Maps UsersInMedicalGroupEntity onto the users-in-medical-groups view in the shared schema,
 * pairing a user's ID and name with a medical group's ID and name, all of them required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace Meltavex.Security
{
    internal class UsersInMedicalGroupEntityConfiguration : IEntityTypeConfiguration<UsersInMedicalGroupEntity>
    {
        public void Configure(EntityTypeBuilder<UsersInMedicalGroupEntity> builder)
        {
            // This view is keyless, unlike the patient-group and role views in this code, so its
            // results are read-only query rows with no change tracking.
            builder.ToView("vw_users_in_medical_groups", schema: "shared").HasNoKey();
            builder.Property(uimge => uimge.UserID).HasColumnName("user_id").HasColumnType("int4").IsRequired();
            builder.Property(uimge => uimge.UserName).HasColumnName("user_name").HasColumnType("citext").IsRequired();
            builder.Property(uimge => uimge.MedicalGroupID).HasColumnName("medical_group_id").HasColumnType("int4").IsRequired();
            builder.Property(uimge => uimge.MedicalGroupName).HasColumnName("medical_group_name").HasColumnType("citext").IsRequired();
        }
    }
}
