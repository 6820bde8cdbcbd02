/*
 * Builds the local configuration context, passing its base the connection string returned by the
 * default connection string source.
 */
using Microsoft.EntityFrameworkCore;
using Meltavex.Data;


namespace Meltavex.Configuration.Data.Local
{
    public class LocalConfigurationContext : LocalConfigurationContextBase
    {
        public LocalConfigurationContext() :
            this( true )
        {
        }

        /// <summary>
        /// Both constructors end here and hand the base that same connection string.
        /// </summary>
        public LocalConfigurationContext( bool allowWrites ) :
            base(

                DbHelper.DefaultConnectionStringSource.GetConnectionString( true )
                )
        {
        }
    }
}
