using System;
using System.Collections.Generic;
using System.Xml;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// A ConfigurationDefinition is a framework for configurations that contain strings particular to the user.  A definition is described in XML and may or may not have parameters.
    /// <para>Each element carrying a ParameterName attribute (optionally with ParameterDescription and ParameterType attributes) is a
    /// dynamic element of the configuration; its inner text is the parameter's default value.
    /// </para>
    /// </summary>
    [Serializable]
    public class ConfigurationDefinition
    {
        private string _name;
        private string _configurationType;
        private string _contents;
        private string _description;
        private string _editedBy;
        private DateTime _created;
        private DateTime _updated;

        public ConfigurationDefinition()
        {
            // DateTime.Now is Local, so this converts it to UTC.
            _updated = _created = UtcDate.GetUtcDateTime(DateTime.Now);
            _name = null;
        }

        public ConfigurationDefinition(string name, string configurationType, string contents, string description, string editedBy)
            : this()
        {
            _name = name;
            _configurationType = configurationType;
            _contents = contents;
            _description = description;
            _editedBy = editedBy;
        }

        /// <summary>
        /// This overload does not chain to this(), so both times come only from its arguments.
        /// </summary>
        public ConfigurationDefinition(string name, string configurationType, string contents, string description, string editedBy, DateTime created, DateTime updated)
        {
            _name = name;
            _configurationType = configurationType;
            _contents = contents;
            _description = description;
            _editedBy = editedBy;
            _created = UtcDate.GetUtcDateTime(created);
            _updated = UtcDate.GetUtcDateTime(updated);
        }

        public string Name
        {
            get { return _name; }
        }

        public string ConfigurationType
        {
            get { return _configurationType; }
        }

        public string Contents
        {
            get { return _contents; }
            set { _contents = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string EditedBy
        {
            get { return _editedBy; }
            set { _editedBy = value; }
        }

        public DateTime CreatedUTC
        {
            get { return _created; }
        }

        /// <summary>
        /// Get the last timestamp for updating the definition, and by extension, any configuration for this definition.
        /// </summary>
        public DateTime UpdatedUTC
        {
            get { return _updated; }
        }

        public IEnumerable<ConfigurationParameterDefinition> SupportedParameters
        {
            get
            {
                Dictionary<string, ConfigurationParameterDefinition> parameterCollections = new Dictionary<string, ConfigurationParameterDefinition>();
                // A null or empty definition yields no parameters instead of an error.
                if (!string.IsNullOrEmpty(_contents)) try
                {
                    XmlDocument contentsXml = new XmlDocument();
                    contentsXml.LoadXml(_contents);
                    foreach (XmlElement element in contentsXml.SelectNodes(".//*[@ParameterName]"))
                    {
                        ConfigurationParameterDefinition parameter = new ConfigurationParameterDefinition();
                        parameter.Name = element.Attributes["ParameterName"].Value;
                        if (element.HasAttribute("ParameterDescription"))
                        {
                            parameter.Description = element.Attributes["ParameterDescription"].Value;
                        }
                        if (element.HasAttribute("ParameterType"))
                        {
                            // Type names are matched without regard to case. An unknown name
                            // throws and is wrapped below.
                            parameter.Type = (ConfigurationParameterType)Enum.Parse(typeof(ConfigurationParameterType), element.Attributes["ParameterType"].Value, true);
                        }
                        parameter.Value = element.InnerText;
                        // If two elements share a ParameterName, the last one's default value
                        // wins.
                        parameterCollections[parameter.Name] = parameter;
                    }
                }
                catch(Exception error)
                {
                    throw new ApplicationException("An error occurred while trying to determine the parameters supported by this configuration definition. The definition format may be invalid.", error);
                }
                return parameterCollections.Values;
            }
        }

        /// <summary>
        /// provides the definition of the supported parameters with their default values replaced by the customParameterValues when the custom values are specified
        /// </summary>
        /// <param name="customParameterValues">collection of values to use in preference to the default values given the parameters name</param>
        /// <returns>collection of ConfigurationParameterDefinition with appropriate values dependent on the customParameterValues</returns>
        public IEnumerable<ConfigurationParameterDefinition> GetResolvedParameters(Dictionary<string, string> customParameterValues)
        {
            // The XML is parsed again on every call, so each call works on new parameter objects.
            // Overriding their values does not touch the definition.
            Dictionary<string, ConfigurationParameterDefinition> parameterCollections = new Dictionary<string, ConfigurationParameterDefinition>();
            foreach (ConfigurationParameterDefinition configurationParameter in SupportedParameters)
            {
                parameterCollections[configurationParameter.Name] = configurationParameter;
                // A null dictionary throws here. Custom keys that do not match any parameter are
                // ignored.
                if (customParameterValues.ContainsKey(configurationParameter.Name))
                {
                    configurationParameter.Value = customParameterValues[configurationParameter.Name];
                }
            }
            return parameterCollections.Values;
        }

        /// <summary>
        /// Produces the Xml with the appropriate parameters substituted with customParameterValues
        /// </summary>
        /// <param name="customParameterValues">collection of values to use in preference to the default values given the parameters name</param>
        /// <returns>string of the xml with default values replaced by customParameterValues where specified</returns>
        public string GetResolvedDefinition(Dictionary<string, string> customParameterValues)
        {
            XmlDocument contentsXml = new XmlDocument();
            // A null or invalid _contents throws directly here and is not wrapped, unlike in
            // SupportedParameters.
            contentsXml.LoadXml(_contents);
            foreach (string parameterName in customParameterValues.Keys)
            {
                XmlNode parameterNode = null;
                // Only the first element with a given ParameterName is replaced, while
                // SupportedParameters reports the last one.
                foreach (XmlElement element in contentsXml.SelectNodes(".//*[@ParameterName]"))
                {
                    if (element.GetAttribute("ParameterName") == parameterName)
                    {
                        parameterNode = element;
                        break;
                    }
                }
                if (parameterNode != null)
                {
                    // Setting InnerText replaces any child elements of the parameter node.
                    parameterNode.InnerText = customParameterValues[parameterName];
                }
            }
            return contentsXml.OuterXml;
        }
    }

    public class ConfigurationParameterDefinition
    {
        public string Name;

        public string Description;

        public string Value;

        public ConfigurationParameterType Type;
    }
}
