/*
 * Settings variant for integration instances, whose service and state names gain the
 * "-Integration" suffix, such as "Main-Integration".
 */
namespace PostgreSQL.Data.Helper
{
    public class PgSqlIntegrationSettings : PgSqlSettingsBase, IPgSqlSettings
    {
        public const string IntegrationInstanceExtension = "-Integration";

        protected override string GetServiceInstanceName(bool main)
        {
            return (main ? "Main" : "Local") + IntegrationInstanceExtension;
        }
    }
}
