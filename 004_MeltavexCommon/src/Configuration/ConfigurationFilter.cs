using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// The Filter that selects configurations by site, product, application and configuration ID.
    /// </summary>
    [Serializable]
    public class ConfigurationFilter
    {
        public SiteQualifier Site;

        public string Product;

        public string Application;

        public Guid? ConfigurationID;

        /// <summary>
        /// Receipts keyed by name let the server skip configurations the client already holds at
        /// the same update time.
        /// </summary>
        public Dictionary<string, ConfigurationReceipt> ConfigurationReceipts = new Dictionary<string, ConfigurationReceipt>();
    }

    /// <summary>
    /// The Filter that is used to get matching configuration definitions from the ConfigurationServer
    /// </summary>
    [Serializable]
    public class ConfigurationDefinitionFilter
    {
        public string DefinitionName;

        public string ConfigurationType;

        DateTime? _updateSinceUTC;

        public DateTime? UpdateSinceUTC
        {
            get { return _updateSinceUTC; }
            // Local and Unspecified values are both treated as local time.
            set { _updateSinceUTC = UtcDate.GetUtcDateTime(value); }
        }
    }
}
