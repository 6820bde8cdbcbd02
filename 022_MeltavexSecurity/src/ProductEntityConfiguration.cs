/*
 * Maps the keyless shared.vw_products view, where only product_id and product_name are not null
 * and the description, server and short name columns are optional.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Security;

internal class ProductEntityConfiguration : IEntityTypeConfiguration<ProductEntity>
{
    public void Configure(EntityTypeBuilder<ProductEntity> builder)
    {
        // Because it has no key, products can only be read through queries, and each row becomes a
        // separate untracked object.
        _ = builder.ToView("vw_products", "shared").HasNoKey();
        _ = builder.Property(pe => pe.ProductID).HasColumnName("product_id").HasColumnType("int4").IsRequired();
        _ = builder.Property(pe => pe.ProductName).HasColumnName("product_name").HasColumnType("citext").IsRequired();
        _ = builder.Property(pe => pe.Description).HasColumnName("description").HasColumnType("citext");
        // The server columns are citext, so comparisons on them ignore case.
        _ = builder.Property(pe => pe.ActiveServer).HasColumnName("active_server").HasColumnType("citext");
        _ = builder.Property(pe => pe.ShortName).HasColumnName("short_name").HasColumnType("citext");
        _ = builder.Property(pe => pe.PreferredBackupServer).HasColumnName("preferred_backup_server").HasColumnType("citext");
    }
}
