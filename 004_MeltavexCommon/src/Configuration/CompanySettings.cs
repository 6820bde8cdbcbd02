/*
 * Exposes the site code as a static property backed by one shared CompanySettings instance, which
 * reads and writes the "Site Code" entry of its Ubiquitous settings.
 */
using System;
using Meltavex.Common;

namespace Meltavex.Common.Configuration
{
    public class CompanySettings : Settings
    {
        #region Declarations
        static CompanySettings _settings = new CompanySettings();
        #endregion

        public CompanySettings()
            : base(null, (Version)null, null, null)
        {
        }
        #region Accessors
        public static string SiteCode
        {
            get
            {
                // Returns "NR-Undefined" when no site code has been stored yet.
                return _settings.Ubiquitous.GetString("Site Code", "NR-Undefined");
            }

            set
            {
                _settings.Ubiquitous.SetString("Site Code", value);
            }
        }
        #endregion
    }
}
