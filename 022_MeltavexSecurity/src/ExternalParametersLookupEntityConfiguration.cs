/*
 * Maps the external-parameters lookup type to the shared.vw_external_parameters_lookup view.
 * Unlike the keyless view mappings beside it, it declares ParameterUid as a key. Because of that
 * key, EF identifies and tracks each queried instance by that uuid.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;
internal class ExternalParametersLookupEntityConfiguration : IEntityTypeConfiguration<ExternalParametersLookupEntity>
{
    public void Configure(EntityTypeBuilder<ExternalParametersLookupEntity> builder)
    {
        builder.ToView("vw_external_parameters_lookup", "shared");

        builder.Property(eple => eple.ParameterUid).HasColumnName("parameter_uid").HasColumnType("uuid").IsRequired();
        // The parameters column is plain text rather than citext, so database comparisons on it
        // remain case-sensitive.
        builder.Property(eple => eple.Parameters).HasColumnName("parameters").HasColumnType("text").IsRequired();
        builder.Property(eple => eple.ExpirationUtc).HasColumnName("expiration_utc").HasColumnType("timestamp");
        builder.Property(eple => eple.ProductId).HasColumnName("product_id").HasColumnType("int4").IsRequired();
        builder.Property(eple => eple.AuditAs).HasColumnName("audit_as").HasColumnType("citext").IsRequired();
        builder.Property(eple => eple.TotalUses).HasColumnName("total_uses").HasColumnType("int4").IsRequired();
        // MaximumUses has no IsRequired call, so a null value is possible here when the CLR type
        // permits it.
        builder.Property(eple => eple.MaximumUses).HasColumnName("maximum_uses").HasColumnType("int4");
        builder.Property(eple => eple.RequiredResponse).HasColumnName("required_response").HasColumnType("citext");
        // This flag is stored separately from RequiredResponse, which is a citext column.
        builder.Property(eple => eple.RequiredResponseCaseinsensitive).HasColumnName("required_response_caseinsensitive").HasColumnType("bool").IsRequired();

        // The key gives identity resolution, so two queries returning the same ParameterUid yield
        // one tracked instance.
        builder.HasKey(eple => eple.ParameterUid);
    }
}
