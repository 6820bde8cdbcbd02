/*
 * Declares the WCF service contract for saving configurations and configuration definitions,
 * querying them through filters, listing configuration types and applications for a system,
 * product and application, and recording acknowledgements.
 */
using System;
using System.ServiceModel;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Provides basic methods for storing and retreiving configurations.
    /// </summary>
    [ServiceContract]
    public interface IConfigurationStore
    {
        #region Configurations
        /// <summary>
        /// WCF cannot publish two operations with the same name in one contract, so each Save
        /// overload carries its own Name; renaming one changes the operation clients bind to.
        /// </summary>
        [OperationContract(Name = "Save1")]
        void Save(Configuration config);

        [OperationContract(Name = "Save2")]
        void Save(Configuration[] configs);
        #endregion

        #region Definitions
        [OperationContract(Name = "Save3")]
        void Save(ConfigurationDefinition definition);

        [OperationContract(Name = "Save4")]
        void Save(ConfigurationDefinition[] definitions);
        #endregion

        #region Queries
        [OperationContract]
        Configuration[] GetConfiguration(ConfigurationFilter filter);

        [OperationContract(Name = "GetConfigurationDefinitions1")]
        ConfigurationDefinition[] GetConfigurationDefinitions(
            ConfigurationDefinitionFilter filter);

        /// <summary>
        /// Runs the same filtered query as the first overload and also returns a timestamp through
        /// the out parameter.
        /// </summary>
        [OperationContract(Name = "GetConfigurationDefinitions2")]
        ConfigurationDefinition[] GetConfigurationDefinitions(
            ConfigurationDefinitionFilter filter, out DateTime timestamp);

        [OperationContract]
        string[] GetConfigurationTypes(Guid? systemID, string product, string application);

        [OperationContract]
        string[] GetApplications(Guid? systemID, string product, string configurationType);
        #endregion

        #region Acknowledgements
        /// <summary>
        /// Stores an acknowledgement the specified configuration.
        /// </summary>
        /// <param name="acknowledgment"></param>
        [OperationContract]
        void AcknowledgeConfiguration(ConfigurationAcknowledgement acknowledgment);
        #endregion
    }
}
