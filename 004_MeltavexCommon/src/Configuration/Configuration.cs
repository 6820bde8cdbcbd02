using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// A Configuration object combines the definition with individualized parameters and can incorporate those parameters into
    /// the outputted xml so that it will be usable by a consumer without the consumer having to understand the definition format.
    /// </summary>
    [Serializable]
    public class Configuration
    {
        #region Private variables

        /// <summary>
        /// The definition for this configuration
        /// </summary>
        private ConfigurationDefinition _definition;

        /// <summary>
        /// Each ConfigurationID must be Globally Unique.
        /// </summary>
        private Guid? _configurationUID;

        /// <summary>
        /// The Unique MachineSID of the system for which this configuration is intended.  Each SystemID must be unique on the Local System
        /// and across like systems (like for replicated systems).
        /// </summary>
        public Guid? SystemID;

        /// <summary>
        /// The name of the product using this configuration
        /// </summary>
        public string Product;

        /// <summary>
        /// The name of the application using this configuration, not just the service
        /// </summary>
        public string Application;

        /// <summary>
        /// Last update timestamp for the configuration
        /// </summary>
        private DateTime? _updatedUTC;

        /// <summary>
        /// will this configuration expire
        /// </summary>
        private DateTime? _expirationUTC;

        /// <summary>
        /// All substitutions for dynamic portions of the definition that are defined in the configuration
        /// </summary>
        private Dictionary<string, string> _parameters = new Dictionary<string, string>();

        /// <summary>
        /// Invalid characters in the parameterData for a configuration
        /// </summary>
        public static readonly char[] IllegalParameterCharacters = new char[] { keyValueDelimiter, keyValuePairDelimiter };

        #endregion Private variables Private variables

        #region Public constants

        /// <summary>
        /// Use within a ConfigurationReference to identify the subsequent term as a ConfigurationType.
        /// Note that if the ConfigurationReference contains globally unique IDs rather than configuration names,
        /// the PublicConfigurationTypeDelimiter will not precede any of those IDs
        /// </summary>
        public const char PublicPrimaryDelimiter = (char)14;

        /// <summary>
        /// Use within a ConfigurationReference to identify the subsequent term as a ConfigurationName or ConfigurationID.
        /// </summary>
        public const char PublicSecondaryDelimiter = (char)12;
        /// <summary>
        /// These control characters separate the pairs in parameterData. Keys and values must not
        /// contain them, or the round trip through ProcessParameterCollection breaks.
        /// </summary>
        private const char keyValuePairDelimiter = (char)29;
        private const char keyValueDelimiter = (char)31;
        #endregion Public constants Public constants

        #region Public methods

        public Configuration()
        { }

        /// <summary>
        /// Constructor for creating a Configuration object from it's components
        /// </summary>
        public Configuration(ConfigurationDefinition definition, Dictionary<string, string> parameters, bool initializeDiscoverableProperties)
        {
            _definition = definition;
            // The dictionary is stored by reference, not copied, so later changes by the caller
            // show up here. A null argument makes GetValueAsString throw.
            Parameters = parameters;
            if (initializeDiscoverableProperties)
            {
                Product = Settings.ProductName;
                Application = ApplicationSettings.ApplicationName;
            }
        }

        /// <summary>
        /// Used on the Server to instantiate a configuration from persistence
        /// </summary>
        public Configuration(Guid? configurationID, ConfigurationDefinition definition, Guid? systemID, string product, string application,
            DateTime updatedUTC, string parameterData, DateTime? expirationUTC)
        {
            ConfigurationUID = configurationID;
            Definition = definition;
            SystemID = systemID;
            Product = product;
            Application = application;
            // Local and Unspecified times are both converted as if they were local time.
            _updatedUTC = UtcDate.GetUtcDateTime(updatedUTC);
            Parameters = ProcessParameterCollection(parameterData);
            ExpirationUTC = expirationUTC;
        }

        /// <summary>
        /// A collection of parameters that are dynamic in the definitions and must be customized at the point of instantiation
        /// </summary>
        public Dictionary<string, string> Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        /// <summary>
        /// Gets the date of the last change to the configuration in the database, particularly useful for deciding if the parameters have been updated
        /// </summary>
        public DateTime? UpdatedUTC
        {
            get { return _updatedUTC; }
        }

        /// <summary>
        /// Gets or sets when this configuration expires, stored in UTC
        /// </summary>
        public DateTime? ExpirationUTC
        {
            get { return _expirationUTC; }
            set { _expirationUTC = UtcDate.GetUtcDateTime(value); }
        }

        public ConfigurationDefinition Definition
        {
            get { return _definition; }
            set { _definition = value; }
        }

        public Guid? ConfigurationUID
        {
            get { return _configurationUID; }
            set
            {
                // Guid.Empty is normalised to null, so "no ID" has a single representation.
                if (value != null && value.Value.Equals(Guid.Empty))
                {
                    value = null;
                }
                _configurationUID = value;
            }
        }

        [Obsolete("Use ConfigurationUID instead but note that ConfigurationUID cannot have a value of Guid.Empty set it to null instead", true)]
        /// <summary>
        /// Unique identifier of the configuration in case it should need to be updated or removed from the database.
        /// </summary>
        public Guid ConfigurationID
        {
            get { return _configurationUID.GetValueOrDefault(Guid.Empty); }
            set { ConfigurationUID = value; }
        }

        public ConfigurationReceipt CreateReceipt()
        {
            return new ConfigurationReceipt(UpdatedUTC, ConfigurationUID);
        }

        /// <summary>
        /// Gets the string that results from application of the configuration parameters to the definition.
        /// This is very useful on the Configuration Enforcer so that a parameter can drive the decision of exactly
        /// what configurations to enforce.
        /// </summary>
        /// <returns></returns>
        public string GetValueAsString()
        {
            if (_definition == null)
            {
                return null;
            }
            return _definition.GetResolvedDefinition(Parameters);
        }

        public Stream GetValue()
        {
            // GetValueAsString returns null when there is no definition, and GetBytes then throws.
            // The default ANSI code page may not match the encoding declared in the XML.
            return new MemoryStream(Encoding.Default.GetBytes(GetValueAsString()));
        }

        /// <summary>
        /// Gets the live contents of the parameter array as a string
        /// </summary>
        /// <returns></returns>
        public string GetParameterData()
        {
            if (_parameters == null || _parameters.Keys.Count == 0)
            {
                return null;
            }
            StringBuilder pData = new StringBuilder();
            foreach (string key in _parameters.Keys)
            {
                // Illegal characters are rejected rather than escaped, because the format has no
                // escape.
                if (key.IndexOfAny(IllegalParameterCharacters) != -1)
                {
                    throw new ApplicationException("The Configuration.Parameters property has keys containing illegal characters.");
                }
                if (!string.IsNullOrEmpty(_parameters[key]) && _parameters[key].IndexOfAny(IllegalParameterCharacters) != -1)
                {
                    throw new System.ApplicationException("The Configuration.Parameters property has values containing illegal characters.");
                }
                // A null value is written as an empty string, so it reads back as "" and not as
                // null.
                pData.AppendFormat("{0}{1}{2}{3}", key, keyValueDelimiter, _parameters[key], keyValuePairDelimiter);
            }
            // This drops the trailing pair delimiter. Example: {a:1, b:2} becomes
            // "a<31>1<29>b<31>2".
            return pData.ToString().Substring(0, pData.Length - 1);
        }

        #endregion Public methods Public methods

        #region Private methods
        private Dictionary<string, string> ProcessParameterCollection(string parameterData)
        {
            Dictionary<string, string> paramArray = new Dictionary<string, string>();
            if (parameterData == null || parameterData.Length == 0)
            {
                return paramArray;
            }
            string[] pairs = parameterData.Split(new char[] { keyValuePairDelimiter });
            foreach (string pair in pairs)
            {
                // Split never returns an empty array, so the Length == 0 branch never runs. An
                // empty pair becomes the key "".
                string[] param = pair.Split(new char[] { keyValueDelimiter });
                if (param.Length == 0)
                {
                    continue;
                }
                else if (param.Length == 1)
                {
                    paramArray[param[0]] = null;
                }
                else if (param.Length == 2)
                {
                    // A duplicate key keeps the last value.
                    paramArray[param[0]] = param[1];
                }
                else throw new ApplicationException("The parameterData appears to be invalid and cannot be processed.");
            }
            return paramArray;
        }
        #endregion Private methods Private methods
    }
}
