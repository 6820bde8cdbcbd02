/*
 * Maps the read-only active session record onto the PostgreSQL view vw_active_sessions in schema
 * shared, giving each property its column name and database type. Entity Framework Core calls
 * Configure while it builds the model, and because the mapping is keyless, rows can be queried but
 * never saved.
 */
using Meltavex.Security.Data.Internal;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;


namespace Meltavex.Security;

internal class ActiveSessionEntityConfiguration : IEntityTypeConfiguration<ActiveSessionEntity>
{
    #region Methods
    /// <inheritdoc cref="IEntityTypeConfiguration{TEntity}.Configure(EntityTypeBuilder{TEntity})"/>
    public void Configure(EntityTypeBuilder<ActiveSessionEntity> builder)
    {
        // HasNoKey is needed because nothing here is declared as a key, so the model build would
        // otherwise look for one. It also means query results are not change-tracked.
        builder.ToView("vw_active_sessions", "shared")
               .HasNoKey();

        builder.Property(ase => ase.AuthenticationMethodID)
               .HasColumnType("int4")
               .HasColumnName("authentication_method_id")
               .IsRequired();

        builder.Property(ase => ase.CreatedOnDate)
               .HasColumnType("timestamp")
               .HasColumnName("created_on_date")
               .IsRequired();

        // The property ExpirationUtc reads a column named expiration. Because timestamp has no
        // time zone, the UTC meaning comes from the view's data, not from the column type.
        builder.Property(ase => ase.ExpirationUtc)
               .HasColumnType("timestamp")
               .HasColumnName("expiration")
               .IsRequired();

        builder.Property(ase => ase.IPAddress)
               .HasColumnType("citext")
               .HasColumnName("ip_address")
               .IsRequired();

        builder.Property(ase => ase.LastActivity)
               .HasColumnType("timestamp")
               .HasColumnName("last_activity")
               .IsRequired();

        builder.Property(ase => ase.ProductID)
               .HasColumnType("int4")
               .HasColumnName("product_id")
               .IsRequired();

        // No IsRequired here, so whether root_session_id may be null follows the property's CLR
        // type by EF convention, as with session_scope and limited_use_id below.
        builder.Property(ase => ase.RootSessionID)
               .HasColumnType("uuid")
               .HasColumnName("root_session_id");

        builder.Property(ase => ase.SessionID)
               .HasColumnType("uuid")
               .HasColumnName("session_id")
               .IsRequired();

        builder.Property(ase => ase.UserID)
               .HasColumnType("int4")
               .HasColumnName("user_id")
               .IsRequired();

        builder.Property(ase => ase.SessionScope)
               .HasColumnType("citext")
               .HasColumnName("session_scope");

        builder.Property(ase => ase.LimitedUseID)
               .HasColumnType("bigint")
               .HasColumnName("limited_use_id");

        // IsLimitedUse is kept out of the model, so EF looks for no matching column in the view.
        builder.Ignore(ase => ase.IsLimitedUse);
    }
    #endregion // Methods
} // end class ActiveSessionEntityConfiguration
