/*
 * Forwards product and server-role queries to one static data source from
 * ProductDataProvider.Current through a remotable object. Product lookups and the active, isolated
 * and backup server checks pass straight through with no authorization call. Setting or reading
 * the active server, creating or deleting products and listing a product's users first call the
 * current authorization provider's general check.
 */
using System.Threading.Tasks;

namespace Meltavex.Security {
    using System;

    public class ProductDataService : MarshalByRefObject, IProductData {

        /// <summary>
        /// Resolved once at type initialization and shared by all instances of this class.
        /// </summary>
        private static IProductData _ProductData = ProductDataProvider.Current;

        ProductInfo IProductData.GetProduct(int productID) {
            return _ProductData.GetProduct(productID);
        }

        int? IProductData.GetProductID(string productName) {
            return _ProductData.GetProductID(productName);
        }

        async Task<int?> IProductData.GetProductIDAsync(string productName)
        {
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            return await _ProductData.GetProductIDAsync(productName).ConfigureAwait(false);
        }

        Boolean IProductData.IsActiveServer() {
            return _ProductData.IsActiveServer();
        }

        Boolean IProductData.IsIsolated() {
            return _ProductData.IsIsolated();
        }

        Boolean IProductData.IsBackupServer() {
            return _ProductData.IsBackupServer();
        }

        void IProductData.SetActiveServer(String machineName) {
            // The check runs before the source is touched, so the active server is left unchanged
            // if the check throws.
            AuthorizationProvider.Current.Authorize();
            _ProductData.SetActiveServer(machineName);
        }

        String IProductData.GetActiveServer() {
            AuthorizationProvider.Current.Authorize();
            return _ProductData.GetActiveServer();
        }

        ProductInfo IProductData.CreateProduct(String productName, String description) {
            AuthorizationProvider.Current.Authorize();
            return _ProductData.CreateProduct(productName, description);
        }

        void IProductData.DeleteProduct(int productID) {
            AuthorizationProvider.Current.Authorize();
            _ProductData.DeleteProduct(productID);
        }

        UserInfo[] IProductData.GetUsers(int productID) {
            AuthorizationProvider.Current.Authorize();
            return _ProductData.GetUsers(productID);
        }
    }
}
