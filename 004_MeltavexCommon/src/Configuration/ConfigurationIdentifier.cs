using System;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// A ConfigurationIdentifier is the unique indicator for which configuration to obtain from the CES, as
    /// well as timestamp to check for updates to the configuration
    /// </summary>
    [Serializable]
    public class ConfigurationIdentifier
    {
        public ConfigurationIdentifier(string configurationType, DateTime? updateUTC, Guid? configurationUID)
        {
            ConfigurationType = configurationType;
            UpdatedUTC = updateUTC;
            ConfigurationUID = configurationUID;
        }

        public readonly string ConfigurationType;

        public readonly DateTime? UpdatedUTC;

        public readonly Guid? ConfigurationUID;

    }
}
