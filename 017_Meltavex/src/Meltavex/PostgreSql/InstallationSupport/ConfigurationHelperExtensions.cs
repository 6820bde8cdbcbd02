/*
 * Creates or updates a named configuration property through an IConfigurationHelper. An existing
 * property has its value reset; a missing one is built with the given description and default,
 * then added.
 */
using System;

namespace Meltavex.PostgreSql.InstallationSupport
{
    public static class ConfigurationHelperExtensions
    {
        /// <summary>
        /// Both the helper and the setting name must be non-null. settingValue, defaultValue and
        /// description are passed on unchecked.
        /// </summary>
        public static void SetOrAddProperty(this IConfigurationHelper _configurationHelper, string settingName,
                                            string settingValue, string defaultValue = "Meltavex Default Value",
                                            string description = "New setting introduced by Meltavex")
        {
            if (_configurationHelper == null)
            {
                throw new ArgumentNullException("_configurationHelper");
            }
            if (settingName == null)
            {
                throw new ArgumentNullException("settingName");
            }

            ConfigurationProperty postgreSqlNetworkSecurityGeneratedProperty =
                _configurationHelper.GetProperty(settingName);
            if (postgreSqlNetworkSecurityGeneratedProperty == null)
            {
                postgreSqlNetworkSecurityGeneratedProperty = new ConfigurationProperty(settingName, settingValue,
                                                                                       description, defaultValue);
                _configurationHelper.AddProperty(postgreSqlNetworkSecurityGeneratedProperty);
            }
            else
            {
                // The existing property's description stays as it was; only its value and default
                // are replaced.
                postgreSqlNetworkSecurityGeneratedProperty.SetValue(settingValue, defaultValue);
            }
        }


    }
}
