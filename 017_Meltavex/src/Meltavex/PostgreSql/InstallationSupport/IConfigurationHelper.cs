/*
 * Declares a property store for a configuration file: load it, look up, add and validate
 * properties, then save it in place or under another name.
 */
using System.Collections.Generic;

namespace Meltavex.PostgreSql.InstallationSupport
{
    public interface IConfigurationHelper
    {
        void AddProperty(ConfigurationProperty property);
        ConfigurationProperty GetProperty(string property);
        void Validate(List<ConfigurationProperty> properties);
        void Load(string fileName);
        void Save();
        void SaveAs(string fileName);
    }
}
