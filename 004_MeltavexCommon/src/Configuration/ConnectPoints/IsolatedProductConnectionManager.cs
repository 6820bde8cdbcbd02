namespace Meltavex.Common.Configuration.ConnectPoints 
{
    using Meltavex.Common.Remoting;
    using Meltavex.Remote.Client;

    // ProductConnectionManagers are used to manage ConnectPoints for any given product that is using the ConnectPointManager.
    // ProductServices or ProductPublications should not need to have direct access to a ProductConnectionManager.
    // Further, only the ConnectPointManager needs to touch a ProductConnectionManager.
    // Not even Services of the ConnectPointManager should go directly to a ProductConnectionManager.
    internal class IsolatedProductConnectionManager : ProductConnectionManagerBase 
    {
        private readonly int _port;
        private readonly string _address;

        /// <summary>
        /// Address and port come from the fixed localhost tables. Construction throws when the
        /// product has no entry in either table.
        /// </summary>
        public IsolatedProductConnectionManager(string productName)
            : base (productName)
        {
            this._port = ProductConnectionManager.GetLocalhostPort(productName);
            this._address = ProductConnectionManager.GetLocalhostAddress(productName);
        }

        /// <summary>
        /// There is always exactly one point, and it is also the preferred one. It is saved as last
        /// used only after a test marks it valid.
        /// </summary>
        protected override void SetDefaultConnectPoints()
        {
            ManagedConnectPoint point = new ManagedConnectPoint(_address, _port, this.ProductName);

            this.SetPoints(new[] { point });
            this.SetPreferredPoint(point);
        }
    }
}
