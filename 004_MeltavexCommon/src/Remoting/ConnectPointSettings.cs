using System;
using System.Collections.Generic;
using System.ServiceModel;
using Meltavex.Common.Configuration;
using Microsoft.Win32;

namespace Meltavex.Common.Remoting
{
    /// <summary>
    /// Configuration settings related to connection points - the machine names and ports that applications will listen on.
    /// </summary>
    public class ConnectPointSettings
    {
        private const string AddressKey = "Address Hint";
        private const string PortKey = "Port Hint";
        private const string defaultTelbevexAddress = "https://telbevex.example/services";
        private const int defaultTelbevexPort = 443;

        #region ConnectPoints

        /// <summary>
        /// Gets the connect point for a product.
        /// </summary>
        /// <param name="productName">Product name.</param>
        /// <returns>Connect point.</returns>
        public static ConnectPoint GetConnectPoint(string productName)
        {
            string hintAddress = string.Empty;
            int hintPort = 0;
            // Only TELBEVEX has a built-in default: the fixed service address on port 443. Other
            // products with no stored hint return null.
            if (productName.Equals("TELBEVEX", StringComparison.InvariantCultureIgnoreCase))
            {
                hintAddress = defaultTelbevexAddress;
                hintPort = defaultTelbevexPort;
            }

            Settings settings = GetProductSettings(productName);
            string address = settings.Ubiquitous.GetString(ConnectPointSettings.AddressKey, hintAddress);
            int port = settings.Ubiquitous.GetInt(ConnectPointSettings.PortKey, hintPort);
            // An empty address or port 0 counts as unset, and null is returned.
            if (address == string.Empty || port == 0)
            {
                return null;
            }
            return new ConnectPoint(address, port);
        }

        /// <summary>
        /// Sets the connect point for a specific product.
        /// </summary>
        /// <param name="productName">Product name.</param>
        /// <param name="point">Connect point.</param>
        public static void SetConnectPoint(string productName, ConnectPoint point)
        {
            Settings settings = GetProductSettings(productName);
            // point must not be null; both hints are overwritten together.
            settings.Ubiquitous.SetString(ConnectPointSettings.AddressKey, point.Address);
            settings.Ubiquitous.SetInt(ConnectPointSettings.PortKey, point.Port);
        }
        #endregion

        /// <summary>
        /// Gets the maximum wait time for connecting to any of the connect points for this 
        /// </summary>
        /// <returns></returns>
        public static TimeSpan GetMaxWaitTime(string productName)
        {
            int seconds = (int)ConnectPointManager.DefaultMaxConnectionWaitTime.TotalSeconds;
            // The per-product "Connection Timeout (Seconds)" setting overrides the 60 s default. A
            // value of 0 gives a zero timeout, so every test times out at once.
            seconds = GetProductSettings(productName).Ubiquitous.GetInt("Connection Timeout (Seconds)", seconds);
            return TimeSpan.FromSeconds(seconds);
        }

        private static Settings GetProductSettings(string productName)
        {
            // This cache is locked, since tester threads call in from several products at
            // once.
            lock (_ProductSettings)
            {
                if (!_ProductSettings.ContainsKey(productName))
                {
                    _ProductSettings[productName] = new ProductSettings(productName);
                }
                return _ProductSettings[productName];
            }
        }

        private static readonly Settings _CompanySettings = new CompanySettings();
        private static readonly Dictionary<string, Settings> _ProductSettings = new Dictionary<string, Settings>();
    }
}
