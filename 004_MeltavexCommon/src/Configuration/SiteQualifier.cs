using System;

namespace Meltavex.Common.Configuration {

    /// <summary>
    /// Given a SiteID GUID, this constructor builds a qualifier with it.
    /// Given a string, this constructor builds a qualifier with a key and a machine SID
    /// </summary>
    [Serializable]
    public class SiteQualifier
    {
        /// <summary>
        /// Only one of these two modes is populated. A GUID qualifier leaves SiteCode and
        /// MachineSID null.
        /// </summary>
        private Guid? _siteUID;
        private string _siteCode;
        private string _machineSID;

        private SiteQualifier()
        { }

        public SiteQualifier(Guid siteID)
        {
            _siteUID = siteID;
        }

        public SiteQualifier(string siteCode)
        {
            _siteCode = siteCode;
            // The SID is taken from the machine that builds the qualifier, not the machine the
            // configuration is for.
            _machineSID = Meltavex.Services.Security.MachineIdentifier.CurrentMachineSid();
        }

        /// <summary>
        /// Always a Unique identifier for the site, if this is specified, the rest are ignored.
        /// </summary>
        public Guid? SiteUID
        {
            get { return _siteUID; }
        }

        /// <summary>
        /// The key that can be used along with the Product and Application to locate a site
        /// </summary>
        public string SiteCode
        {
            get { return _siteCode; }
        }

        /// <summary>
        /// The Windows SID of the machine this configuration is intended for, this has no effect if the SiteID is specified
        /// </summary>
        public string MachineSID
        {
            get { return _machineSID; }
        }

    }
}
