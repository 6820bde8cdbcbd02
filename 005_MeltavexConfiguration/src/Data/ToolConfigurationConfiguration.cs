/*
 * Maps the ToolConfiguration entity onto the vw_tool_configurations view in the shared schema, so
 * queries for tool configurations read from that view rather than from a table. Each property gets
 * an explicit PostgreSQL column name and type. Text columns use citext, which compares without
 * regard to case, and IsRequired marks which columns the model treats as non-null.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace Meltavex.Configuration.Data
{
    internal class ToolConfigurationConfiguration : Microsoft.EntityFrameworkCore.IEntityTypeConfiguration<ToolConfiguration>
    {
        #region IEntityTypeConfiguration<ToolConfiguration> Members

        public void Configure( EntityTypeBuilder<ToolConfiguration> builder )
        {
            // Unlike the settings mapping, this schema is fixed at shared and has no local variant
            // selected by a constructor flag.
            builder.ToView( "vw_tool_configurations", "shared" );

            builder
                .Property( tc => tc.ID )
                .HasColumnType( "int4" ) // serial
                .HasColumnName( "id" )
                .IsRequired();

            // Description, like every property mapped here without IsRequired, may come back null
            // from the view.
            builder
                .Property( tc => tc.Description )
                .HasColumnType( "citext" )
                .HasColumnName( "description" );

            builder
                .Property( tc => tc.DisplayName )
                .HasColumnType( "citext" )
                .HasColumnName( "display_name" )
                .IsRequired();

            builder
                .Property( tc => tc.FileFormat )
                .HasColumnType( "citext" )
                .HasColumnName( "file_format" );

            builder
                .Property( tc => tc.FilePath )
                .HasColumnType("citext")
                .HasColumnName("file_path");

            builder
                .Property( tc => tc.Location )
                .HasColumnType( "citext" )
                .HasColumnName( "location" );

            builder
                .Property( tc => tc.Mappings )
                .HasColumnType( "citext" )
                .HasColumnName( "mappings" );

            builder
                .Property( tc => tc.ParameterFormat )
                .HasColumnType( "citext" )
                .HasColumnName( "parameter_format" );

            // PermissionType and ToolType are stored as plain four-byte integers.
            builder
                .Property( tc => tc.PermissionType )
                .HasColumnType( "int4" ) // integer
                .HasColumnName( "permission_type" )
                .IsRequired();

            builder
                .Property( tc => tc.ProductId )
                .HasColumnType( "int4" ) // serial
                .HasColumnName( "product_id" )
                .IsRequired();

            builder
                .Property( tc => tc.ToolType )
                .HasColumnType( "int4" ) // integer
                .HasColumnName( "tool_type" )
                .IsRequired();

            // int2 is PostgreSQL's two-byte smallint, which is narrower than the int4 used by the
            // other integer columns.
            builder
                .Property( tc => tc.WriteToFile )
                .HasColumnType( "int2" ) // integer
                .HasColumnName( "write_to_file" )
                .IsRequired();

            // DisableTool is a PostgreSQL boolean, and because it is required it is never null in
            // the model.
            builder
                .Property( tc => tc.DisableTool )
                .HasColumnType( "bool" )
                .HasColumnName( "disable_tool" )
                .IsRequired();

            // ProductName is required, while ShortName below is optional.
            builder
                .Property( tc => tc.ProductName )
                .HasColumnType( "citext" )
                .HasColumnName( "product_name" )
                .IsRequired();

            builder
                .Property( tc => tc.ShortName )
                .HasColumnType( "citext" )
                .HasColumnName( "short_name" );
        }

        #endregion
    }
}
