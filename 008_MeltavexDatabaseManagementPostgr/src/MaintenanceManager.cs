/*
 * Supplies PostgreSQL maintenance processors and holds their configuration. The constructor
 * registers the instance with ConfigurationManager, and Process deserializes the XML it receives.
 * GetProcessors passes whatever configuration is current at that call to one new processor per
 * database.
 */
using System.Xml.Serialization;
using Meltavex.Common.Configuration;
using Meltavex.DatabaseInstallation.Npgsql;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Integration.Site;
using Meltavex.PostgreSql.InstallationSupport;

namespace Meltavex.Database.Management.PostgreSql;

public class MaintenanceManager : DatabaseMaintenanceManager, IConfigurationProcessor
{

    private PostgreSQLMaintenanceConfiguration _currentConfig = new();
    public MaintenanceManager()
    {
        ConfigurationManager.Add(this);
    }

    public override DatabaseMaintenanceProcessor[] GetProcessors()
    {
        var result = MaintenanceProcessor.GetProcessors(_currentConfig);
        return(result);
    }


    #region Configuration Management

    string IConfigurationProcessor.ConfigurationType => "PostgreSQL Maintenance";

    void IConfigurationProcessor.Process(Meltavex.Common.Configuration.Configuration configuration)
    {
        var xmlSerializer = new XmlSerializer(typeof(PostgreSQLMaintenanceConfiguration));
        // The field is replaced only after deserialization succeeds, so malformed XML leaves the
        // previous configuration in place.
        _currentConfig = (PostgreSQLMaintenanceConfiguration)xmlSerializer.Deserialize(configuration.GetValue());

    }

    void IConfigurationProcessor.RevertToDefault()
    {
        _currentConfig = new PostgreSQLMaintenanceConfiguration();
    }

    public class PostgreSQLMaintenanceConfiguration : BaseConfiguration
    {
        public bool UpdateOnly { get; set; }
    }

    #endregion
}
