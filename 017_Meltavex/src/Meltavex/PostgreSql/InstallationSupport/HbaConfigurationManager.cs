/*
 * Both CreateManager overloads return a ModernHbaConfigurationManager for the given version, and
 * one of them also passes the supplied settings.
 */
using PostgreSQL.Data.Helper;

namespace Meltavex.PostgreSql.InstallationSupport
{
    public static class HbaConfigurationManager
    {
        public static IHbaConfigurationManager CreateManager(PgSqlVersion version)
        {
            return new ModernHbaConfigurationManager(version);
        }

        public static IHbaConfigurationManager CreateManager(PgSqlVersion version, IPgSqlSettings settings)
        {
            return new ModernHbaConfigurationManager(version, settings);
        }
    }
}
