/*
 * Pairs a nullable configuration identifier with a nullable UTC update time; the parameterless
 * constructor leaves both null.
 */
using System;

namespace Meltavex.Configuration
{
    public class ConfigurationIdDateTime
    {
        public Guid? ConfigurationID;
        public DateTime? UpdatedUTC;

        public ConfigurationIdDateTime() { }

        public ConfigurationIdDateTime(Guid? configurationID, DateTime? updatedUTC)
        {
            ConfigurationID = configurationID;
            UpdatedUTC = updatedUTC;
        }
    }
}
