using System;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Provides basic methods for storing and retreiving configurations.
    /// </summary>
    public interface IConfigurationStore
    {
        #region Configurations
        /// <summary>
        /// Stores configurations; the array overload does the same for several at once.
        /// </summary>
        void Save(Configuration config);

        void Save(Configuration[] configs);
        #endregion

        #region Definitions
        /// <summary>
        /// Stores the definitions that describe configurations.
        /// </summary>
        void Save(ConfigurationDefinition definition);

        void Save(ConfigurationDefinition[] definitions);
        #endregion

        #region Queries
        Configuration[] GetConfiguration(ConfigurationFilter filter);

        ConfigurationDefinition[] GetConfigurationDefinitions(
            ConfigurationDefinitionFilter filter);

        /// <summary>
        /// Also returns a timestamp that goes with the definitions returned.
        /// </summary>
        ConfigurationDefinition[] GetConfigurationDefinitions(
            ConfigurationDefinitionFilter filter, out DateTime timestamp);

        /// <summary>
        /// A null systemID is permitted by the nullable type.
        /// </summary>
        string[] GetConfigurationTypes(Guid? systemID, string product, string application);

        string[] GetApplications(Guid? systemID, string product, string configurationType);
        #endregion

        #region Acknowledgements
        /// <summary>
        /// Stores an acknowledgement the specified configuration.
        /// </summary>
        /// <param name="acknowledgment"></param>
        void AcknowledgeConfiguration(ConfigurationAcknowledgement acknowledgment);
        #endregion
    }
}
