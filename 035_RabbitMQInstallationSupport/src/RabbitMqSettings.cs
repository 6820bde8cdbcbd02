/*
 * Backs the RabbitMQ settings interface with the site-level store of the "Database" product
 * settings, and keeps the shared Erlang cookie under one fixed key.
 */
using Meltavex.Common.Configuration;

namespace RabbitMQ.InstallationSupport
{
    public class RabbitMqSettings : IRabbitMqSettings
    {
        private Settings.ISettingsStore SettingsStore { get; set; }
        private const string ErlangCookieSettingName = "RabbitMQ Shared Erlang Cookie";


        public RabbitMqSettings()
        {
            SettingsStore = new ProductSettings("Database").Site;
        }

        string IRabbitMqSettings.ErlangCookie
        {
            // Returns an empty string when no cookie has been stored.
            get => SettingsStore.GetString(ErlangCookieSettingName, string.Empty);
            set => SettingsStore.SetString(ErlangCookieSettingName, value);
        }

        /// <summary>
        /// The site code is trimmed and lower-cased, so " ABC " gives "Meltavex_abc".
        /// </summary>
        string IRabbitMqSettings.DefaultMeltavexVhost => "Meltavex_"+CompanySettings.SiteCode.Trim().ToLowerInvariant();
    }
}
