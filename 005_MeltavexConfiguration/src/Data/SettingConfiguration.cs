/*
 * Maps the Setting entity onto a settings table for Entity Framework Core, in the shared schema
 * or, for a local store, in shared_local. SettingsContextBase creates one with its isLocal flag
 * and applies it while building its model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Meltavex.Configuration.Data
{
    internal class SettingConfiguration : Microsoft.EntityFrameworkCore.IEntityTypeConfiguration<Setting>
    {
        /// <summary>
        /// This default schema is kept by the parameterless constructor and when isLocal is false.
        /// </summary>
        private string _schemaName = "shared";

        public SettingConfiguration()
        { 
        }

        public SettingConfiguration( bool isLocal )
        {
            if ( isLocal ) {
                _schemaName = "shared_local";
            }
        }

        public void Configure( EntityTypeBuilder<Setting> builder )
        {
            builder.ToTable( "settings", _schemaName );

            builder
                .Property( ncs => ncs.SettingID )
                .HasColumnType( "int4" )
                .HasColumnName( "setting_id" )
                .IsRequired();

            // citext is PostgreSQL's case-insensitive text type, so database comparisons on name
            // ignore case.
            builder
                .Property( ncs => ncs.Name )
                .HasColumnType( "citext" )
                .HasColumnName( "name" )
                .IsRequired();

            // Value has no IsRequired call, so a setting may store a null value.
            builder
                .Property( ncs => ncs.Value )
                .HasColumnType( "citext" )
                .HasColumnName( "value" );

            builder
                .Property( ncs => ncs.CreatedOnDate )
                .HasColumnType( "timestamp" )
                .HasColumnName( "created_on_date" )
                .IsRequired();

            builder
                .Property( ncs => ncs.LastUpdateDate )
                .HasColumnType( "timestamp" )
                .HasColumnName( "last_update_date" )
                .IsRequired();
        }
    }
}
