using System;
using Meltavex.Common.Configuration;

namespace Meltavex.Common.Remoting
{
    /// <summary>
    /// Event arguments for when a product's list of connect points changes.
    /// </summary>
    public class ProductConnectPointConfigurationEventArgs : EventArgs
    {
        /// <summary>
        /// The product's name.
        /// </summary>
        public readonly string ProductName;
        /// <summary>
        /// The new connect points.
        /// </summary>
        public readonly ConnectPoint[] Points;
        /// <summary>
        /// Constructs a new instance of this event arguments class.
        /// </summary>
        public ProductConnectPointConfigurationEventArgs()
        {
        }
        /// <summary>
        /// Constructs a new instance of this event arguments class.
        /// </summary>
        /// <param name="productName">The product's name.</param>
        /// <param name="points">The new connect points.</param>
        public ProductConnectPointConfigurationEventArgs(string productName, ConnectPoint[] points)
        {
            this.ProductName = productName;
            // Points may be null, which means the product's points were reverted to default.
            this.Points = points;
        }
    }
}
