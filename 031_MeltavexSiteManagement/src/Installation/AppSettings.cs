/*
 * Exposes machine-level settings through static properties backed by one shared
 * ApplicationSettings instance. The static constructor creates that instance and passes this type
 * to Settings.Install before any property is read.
 */
using Meltavex.Common.Configuration;

namespace Meltavex.SiteManagement.Installation
{
    class AppSettings
    {
        static readonly ApplicationSettings _settings;

        static AppSettings()
        {
            _settings = new ApplicationSettings();
            Settings.Install(typeof(AppSettings));
        }

        /// <summary>
        /// Both string settings return an empty string when they were never set.
        /// </summary>
        public static string InstalledInstallationManifestVersion
        {
            get { return _settings.Machine.GetString("Installed Installation Manifest Version", ""); }
            set { _settings.Machine.SetString("Installed Installation Manifest Version", value); }
        }

        public static string AuthorizedSecurityID
        {
            get { return _settings.Machine.GetString("Authorized As", string.Empty); }
            set { _settings.Machine.SetString("Authorized As", value); }
        }

        /// <summary>
        /// This setting is read-only here, and it is true when the setting is absent.
        /// </summary>
        public static bool CollectStatistics
        {
            get { return _settings.Machine.GetBool("Collect System Statistics", true); }
        }
    }
}
