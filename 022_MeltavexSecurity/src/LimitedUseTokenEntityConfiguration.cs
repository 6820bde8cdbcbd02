/*
 * Maps the limited-use token entity onto the shared.vw_limited_use_tokens view for EF Core, giving
 * each property a snake_case column and a PostgreSQL type and marking which columns are not null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security;

internal class LimitedUseTokenEntityConfiguration : IEntityTypeConfiguration<LimitedUseTokenEntity>
{
    public void Configure(EntityTypeBuilder<LimitedUseTokenEntity> builder)
    {
        // ToView points queries at a view rather than a table, so EF Core migrations do not create
        // this object.
        builder.ToView("vw_limited_use_tokens", "shared");
        // ValueGeneratedOnAdd leaves the int8 id for the database to assign on insert, so a new
        // entity is sent without it and the generated value is read back afterwards.
        _ = builder.Property(lute => lute.Id).HasColumnName("id").HasColumnType("int8").IsRequired().ValueGeneratedOnAdd();
        // citext compares case-insensitively in PostgreSQL, so a filter on "Abc" also matches a
        // stored "abc".
        _ = builder.Property(lute => lute.Key).HasColumnName("key").HasColumnType("citext").IsRequired();
        _ = builder.Property(lute => lute.ParameterUid).HasColumnName("parameter_uid").HasColumnType("uuid");
        _ = builder.Property(lute => lute.Parameters).HasColumnName("parameters").HasColumnType("text").IsRequired();
        _ = builder.Property(lute => lute.RequiredResponse).HasColumnName("required_response").HasColumnType("citext");
        _ = builder.Property(lute => lute.ResponseCaseInsensitive).HasColumnName("response_case_insensitive").HasColumnType("bool");
        _ = builder.Property(lute => lute.RequiredResponseAttempts).HasColumnName("required_response_attempts").HasColumnType("int4");
        _ = builder.Property(lute => lute.LockoutUtc).HasColumnName("lockout_utc").HasColumnType("timestamp");
        // HasDefaultValueSql("0") makes EF Core treat this property as generated on add, so an
        // insert whose value equals the CLR default is left to the database default.
        _ = builder.Property(lute => lute.LockoutAttemptThreshold).HasColumnName("lockout_attempt_threshold").HasColumnType("int4").HasDefaultValueSql("0");
        _ = builder.Property(lute => lute.ExpirationUtc).HasColumnName("expiration_utc").HasColumnType("timestamp");
        _ = builder.Property(lute => lute.ProductId).HasColumnName("product_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(lute => lute.AuditAs).HasColumnName("audit_as").HasColumnType("citext").IsRequired();
        _ = builder.Property(lute => lute.TotalUses).HasColumnName("total_uses").HasColumnType("int4").IsRequired().HasDefaultValueSql("0");
        _ = builder.Property(lute => lute.MaximumUses).HasColumnName("maximum_uses").HasColumnType("int4");
        _ = builder.Property(lute => lute.CreatedUtc).HasColumnName("created_utc").HasColumnType("timestamp").IsRequired();
        _ = builder.Property(lute => lute.UpdatedUtc).HasColumnName("updated_utc").HasColumnType("timestamp").IsRequired();
        _ = builder.HasKey(lute => lute.Id);
    }
}
