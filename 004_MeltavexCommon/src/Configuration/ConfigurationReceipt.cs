/*
 * Snapshot of a configuration's update time and UID, both fixed in the constructor, and either one
 * may be null.
 */
using System;

namespace Meltavex.Common.Configuration
{
    [Serializable]
    public class ConfigurationReceipt
    {
        private DateTime? _updatedUTC;
        private Guid? _configurationUID;

        public ConfigurationReceipt(DateTime? updateUTC, Guid? configurationUID)
        {
            _updatedUTC = updateUTC;
            _configurationUID = configurationUID;
        }

        public DateTime? UpdatedUTC
        {
            get { return _updatedUTC; }
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any use fails to compile, and it returns the
        /// same field as ConfigurationUID.
        /// </summary>
        [Obsolete("Use ConfigurationUID", true)]
        public Guid? ConfigurationID
        {
            get { return _configurationUID; }
        }

        public Guid? ConfigurationUID
        {
            get { return _configurationUID; }
        }


    }
}
