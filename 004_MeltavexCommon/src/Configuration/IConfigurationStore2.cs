using System;
using System.ServiceModel;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Provides advanced methods for storing and retreiving configurations.
    /// </summary>
	[ServiceContract]
	public interface IConfigurationStore2
	{
        #region Configurations
        /// <summary>
        /// Returns identifiers only; pass their UIDs to GetConfiguration to fetch the contents.
        /// </summary>
        ConfigurationIdentifier[] GetConfigurationIdentifiers(SiteQualifier site, string product, string application, string[] configurationTypes);

        Configuration[] GetConfiguration(Guid[] configurationUIDs);
        #endregion
	}
}
