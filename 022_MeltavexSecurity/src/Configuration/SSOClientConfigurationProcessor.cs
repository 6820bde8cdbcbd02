/*
 * Keeps the SSO client settings, parsed from XML configuration text, in a shared instance reached
 * through Current. Process deserializes the new text and replaces the stored object, and
 * RevertToDefault clears it. Configuration is null until the first successful Process call.
 */
using System.IO;
using System.Xml.Serialization;
using Meltavex.Common;
using Meltavex.Common.Configuration;

namespace Meltavex.Security.Configuration
{
    public class SSOClientConfigurationProcessor : IConfigurationProcessor
    {
        public static SSOClientConfigurationProcessor Current { get; } = new SSOClientConfigurationProcessor();

        private SSOClientConfig _configuration;

        public SSOClientConfig Configuration => _configuration;


        string IConfigurationProcessor.ConfigurationType => "SSO Client App Configuration";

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
                var serializer = new XmlSerializer(typeof(SSOClientConfig));
                // Deserialize throws on malformed XML, so the previous configuration stays in
                // place; the as cast yields null if the result is not an SSOClientConfig.
                var updatedConfiguration = serializer.Deserialize(sr) as SSOClientConfig;

                _configuration = updatedConfiguration;
            }
        }

    }
}
