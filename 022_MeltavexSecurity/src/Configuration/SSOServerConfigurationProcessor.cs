/*
 * Holds SSO server settings deserialized from XML configuration text in a shared instance exposed
 * as Current. Process swaps in the freshly parsed object and RevertToDefault sets it back to null,
 * which is also its value before any Process call.
 */
using System.IO;
using System.Xml.Serialization;
using Meltavex.Common;
using Meltavex.Common.Configuration;
using Meltavex.Security.Data;

namespace Meltavex.Security.Configuration
{
    public class SSOServerConfigurationProcessor : IConfigurationProcessor
    {
        public static SSOServerConfigurationProcessor Current { get; } = new SSOServerConfigurationProcessor();

        private SSOServerConfig _configuration;

        public SSOServerConfig Configuration => _configuration;


        string IConfigurationProcessor.ConfigurationType => "SSO Server Configuration";

        void IConfigurationProcessor.Process(Common.Configuration.Configuration configuration)
        {
            ApplyConfiguration(configuration.GetValueAsString());
        }

        void IConfigurationProcessor.RevertToDefault()
        {
            _configuration = null;
        }

        protected void ApplyConfiguration(string contents)
        {
            using (var sr = new StringReader(contents))
            {
                // If Deserialize throws, the exception leaves before the assignment below, so the
                // stored configuration is replaced only after a successful parse.
                var serializer = new XmlSerializer(typeof(SSOServerConfig));
                var updatedConfiguration = serializer.Deserialize(sr) as SSOServerConfig;

                _configuration = updatedConfiguration;
            }
        }

    }
}
