using System.ServiceModel;
using System.Threading.Tasks;

namespace Meltavex.Security
{
	/// <summary>
	/// Provides method to acquire and modify information about products manipulated by this server.
	/// </summary>
	[ServiceContract]
	public interface IProductData
	{
        /// <summary>
        /// Retrieves information about a specific product.
        /// </summary>
        /// <param name="productID">The product to get information about.</param>
        [OperationContract]
        ProductInfo GetProduct(int productID);

        /// <summary>
        /// Determines the unique ID for a product (or null if not found)
        /// </summary>
        /// <param name="productName">name of a product get ID of</param>
        [OperationContract]
        int? GetProductID(string productName);

        [OperationContract]
        Task<int?> GetProductIDAsync(string productName);

        /// <summary>
        /// Determines if this server is the active Meltavex server
        /// </summary>
        [OperationContract]
        bool IsActiveServer();

        /// <summary>
        /// Determines if this server has isolation enabled
        /// </summary>
        [OperationContract]
        bool IsIsolated();

        [OperationContract]
        bool IsBackupServer();

        /// <summary>
        /// Sets this server as the active Meltavex server.  machineName represents the server's fully qualified domain name (example: "machine.domain.com")
        /// </summary>
        [OperationContract]
        void SetActiveServer(string machineName);

        /// <summary>
        /// Determines the machine name of the Meltavex server this server connects to.  Returns a string with the server's fully qualified domain name.
        /// </summary>
        [OperationContract]
        string GetActiveServer();

        /// <summary>
        /// Creates a product.  May throw permission errors if the calling user has insufficient permissions to
        /// make this change.
        /// </summary>
        /// <param name="productName">The name of the product to create.</param>
        /// <param name="description">A long description of the product.</param>
        [OperationContract]
        ProductInfo CreateProduct(string productName, string description);

        /// <summary>
        /// Deletes a product and all of the associated user mappings.  May throw
        /// permission error if the calling user has insufficient permissions to make this
        /// change.
        /// </summary>
        /// <param name="productID">The id of the product to delete.</param>
        [OperationContract]
        void DeleteProduct(int productID);

        /// <summary>
        /// Returns the user's information for all users assigned to this product.
        /// </summary>
        /// <param name="productID"></param>
        /// <returns></returns>
        [OperationContract]
        UserInfo[] GetUsers(int productID);


	}
}
