using System;
using System.Data.SqlClient;
using System.ServiceModel;
using Meltavex.Common.Configuration;
using System.Collections.Generic;

namespace Meltavex.Common.Remoting
{
    /// <summary>
    /// Processes configurations for products' connect points (IPs and ports).
    /// </summary>
    public class ConnectPointConfigurationProcessor : IConfigurationProcessor
    {
        /// <summary>
        /// Last serialized string per product, used to raise the event only when a value really
        /// changes.
        /// </summary>
        private Dictionary<string, string> connectPointCache = new Dictionary<string, string>();

        /// <summary>
        /// Event for when a product's list of connect points changes.
        /// </summary>
        public event EventHandler<ProductConnectPointConfigurationEventArgs> ProductConnectPointsChanged;

        /// <summary>
        /// Constructs a new instance of this class.
        /// </summary>
        public ConnectPointConfigurationProcessor()
        {
        }
        #region IConfigurationProcessor Members
        string IConfigurationProcessor.ConfigurationType
        {
            get { return "Connect Points"; }
        }

        void IConfigurationProcessor.Process(Configuration.Configuration configuration)
        {
            ConnectPointConfiguration point = new ConnectPointConfiguration();
            foreach (string key in configuration.Parameters.Keys)
            {
                this.AssignProductSettings(key, configuration.Parameters[key]);
            }
        }
        private void AssignProductSettings( string productName, string serializedPoints )
        {
            if (!this.connectPointCache.ContainsKey(productName))
            {
                this.connectPointCache[productName] = null;
            }
            // Nothing happens when both the new and cached values are null or empty. Clearing a
            // value that was set still fires, carrying an empty array.
            if (!string.IsNullOrEmpty(serializedPoints) || !string.IsNullOrEmpty(this.connectPointCache[productName]))
            {
                if (!string.Equals(serializedPoints, this.connectPointCache[productName]))
                {
                    this.connectPointCache[productName] = serializedPoints;
                    if (ProductConnectPointsChanged != null)
                    {
                        // A malformed string throws ArgumentException from here, after the cache
                        // has already taken the new value.
                        ProductConnectPointsChanged(this, new ProductConnectPointConfigurationEventArgs(productName, ConnectPointManager.StringToConnectPoints(serializedPoints)));
                    }
                }
            }
        }
        /// <summary>
        /// The product's points from the last configuration processed; empty when none was received.
        /// </summary>
        internal ConnectPoint[] GetConfiguredConnectPoints(string productName)
        {
            string serializedPoints;
            this.connectPointCache.TryGetValue(productName, out serializedPoints);
            return ConnectPointManager.StringToConnectPoints(serializedPoints);
        }

        void IConfigurationProcessor.RevertToDefault()
        {
            // The keys are copied first: changing a value while enumerating Keys throws
            // InvalidOperationException on .NET Framework.
            foreach (string productName in new List<string>(this.connectPointCache.Keys))
            {
                this.connectPointCache[productName] = null;
                if (ProductConnectPointsChanged != null)
                {
                    ProductConnectPointsChanged(this, new ProductConnectPointConfigurationEventArgs(productName, null));
                }
            }
        }

        #endregion
    }
}
