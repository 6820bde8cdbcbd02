/*
 * Reports back to the CES how an attempt to enforce a configuration turned out. The abstract base
 * holds the success flag, the configuration ID and the configuration's update timestamp, and it
 * fills in the machine SID, product name and application name itself when it is constructed. The
 * two subclasses only fix the success flag to true or false, and the unsuccessful one can also
 * carry the exception from the failed attempt.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// For clients of the CES, once a configuration is obtained and its enforcer is attempted, the
    /// CES is sent an acknowledgement of the results of the attempt. The known types let the
    /// serializer accept either kind where IConfigurationStore.AcknowledgeConfiguration takes this one.
    /// </summary>
    [Serializable]
    [KnownType(typeof(SuccessfulConfigurationAcknowledgement))]
    [KnownType(typeof(UnsuccessfulConfigurationAcknowledgement))]
    public abstract class ConfigurationAcknowledgement
    {
        private bool _success;
        private Guid _configurationID;
        private string _machineSid;
        private string _productName;
        private string _application;
        private DateTime _configurationUpdatedUTC;

        public ConfigurationAcknowledgement(bool success, Guid configurationID, DateTime configurationUpdatedUTC)
        {
            _success = success;
            _configurationID = configurationID;
            _configurationUpdatedUTC = configurationUpdatedUTC;
            // These three values come from the machine and settings of the process that builds the
            // acknowledgement, not from the caller, so by default it describes the sender.
            _machineSid = global::Meltavex.Services.Security.MachineIdentifier.CurrentMachineSid();
            _productName = Settings.ProductName;
            _application = ApplicationSettings.ApplicationName;
        }

        public bool Success
        {
            get { return _success; }
        }

        public Guid ConfigurationID
        {
            get { return _configurationID; }
        }

        public string MachineSid
        {
            get { return _machineSid; }
        }

        public string ProductName
        {
            get { return _productName; }
            // Only derived types can overwrite the product name taken from Settings in the
            // constructor, and Application works the same way.
            protected set { _productName = value; }
        }

        public string Application
        {
            get { return _application; }
            protected set { _application = value; }
        }

        public DateTime ConfigurationUpdatedUTC
        {
            get { return _configurationUpdatedUTC; }
        }
    }

    /// <summary>
    /// ConfigurationAcknowledgement for a successful client configuration
    /// </summary>
    [Serializable]
    public class SuccessfulConfigurationAcknowledgement : ConfigurationAcknowledgement
    {
        /// <summary>
        /// Passes true as the success flag, so the caller supplies only the configuration ID and
        /// its update time.
        /// </summary>
        public SuccessfulConfigurationAcknowledgement(Guid configurationID, DateTime configurationUpdatedUTC)
            : base(true, configurationID, configurationUpdatedUTC)
        { }
    }

    /// <summary>
    /// ConfigurationAcknowledgement for an unsuccessful client configuration
    /// </summary>
    [Serializable]
    public class UnsuccessfulConfigurationAcknowledgement : ConfigurationAcknowledgement
    {

        private Exception _exceptionThrown;

        /// <summary>
        /// With this overload ExceptionThrown stays null, so code reading a failed acknowledgement
        /// must not assume an exception is present.
        /// </summary>
        public UnsuccessfulConfigurationAcknowledgement(Guid configurationID, DateTime configurationUpdatedUTC)
            : base(false, configurationID, configurationUpdatedUTC)
        { }

        public UnsuccessfulConfigurationAcknowledgement(Guid configurationID, DateTime configurationUpdatedUTC, Exception exception)
            : base(false, configurationID, configurationUpdatedUTC)
        {
            _exceptionThrown = exception;
        }

        public Exception ExceptionThrown
        {
            get { return _exceptionThrown; }
            // The public setter lets the exception be attached or replaced after construction.
            set { _exceptionThrown = value; }
        }
    }
}
