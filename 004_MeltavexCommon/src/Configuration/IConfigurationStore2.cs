/*
 * Declares a second WCF contract for configurations: one operation lists configuration identifiers
 * for a site, product, application and set of types, and the other fetches configurations by their
 * UIDs.
 */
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
        [OperationContract]
        ConfigurationIdentifier[] GetConfigurationIdentifiers(SiteQualifier site, string product, string application, string[] configurationTypes);

        [OperationContract]
        Configuration[] GetConfiguration(Guid[] configurationUIDs);
        #endregion
	}
}
