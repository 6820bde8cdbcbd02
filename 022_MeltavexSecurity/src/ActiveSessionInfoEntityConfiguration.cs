/*
 * Maps a per-session summary with user name and system flag onto the keyless view
 * vw_active_session_info in schema shared for Entity Framework Core. Configure runs while the
 * model is built, and rows are read-only.
 */
using Meltavex.Security.Data.Internal;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;


namespace Meltavex.Security;

internal class ActiveSessionInfoEntityConfiguration : IEntityTypeConfiguration<ActiveSessionInfoEntity>
{
    #region Methods
    /// <inheritdoc cref="IEntityTypeConfiguration{TEntity}.Configure(EntityTypeBuilder{TEntity})"/>
    public void Configure(EntityTypeBuilder<ActiveSessionInfoEntity> builder)
    {
        // Keyless entities are never tracked, so two rows with the same session_id come back as
        // separate objects.
        builder.ToView("vw_active_session_info", "shared")
               .HasNoKey();

        builder.Property(asie => asie.UserID)
               .HasColumnType("int4")
               .HasColumnName("user_id")
               .IsRequired();

        builder.Property(asie => asie.UserName)
               .HasColumnType("citext")
               .HasColumnName("user_name")
               .IsRequired();

        builder.Property(asie => asie.SessionID)
               .HasColumnType("uuid")
               .HasColumnName("session_id")
               .IsRequired();

        builder.Property(asie => asie.ExpirationUtc)
               .HasColumnType("timestamp")
               .HasColumnName("expiration")
               .IsRequired();

        builder.Property(asie => asie.IsSystem)
               .HasColumnType("bool")
               .HasColumnName("is_system")
               .IsRequired();

        // session_scope and limited_use_id lack IsRequired, so their nullability follows the CLR
        // property types.
        builder.Property(asie => asie.SessionScope)
               .HasColumnType("citext")
               .HasColumnName("session_scope");

        builder.Property(asie => asie.LimitedUseID)
               .HasColumnType("bigint")
               .HasColumnName("limited_use_id");

        // IsLimitedUse is excluded from the model, so EF expects no column for it.
        builder.Ignore(asie => asie.IsLimitedUse);
    }
    #endregion // Methods
} // end class ActiveSessionInfoEntityConfiguration
