/*
 * Internal product operations: read or set the active server for a named product, check preferred
 * backup servers, and swap active and backup.
 */
namespace Meltavex.Security
{
    public interface IProductDataInternal : IProductData
    {
        string GetActiveServerForProduct(string productName);
        void SetActiveServerForProduct(string productName, string serverName);
        bool IsPreferredBackupServer();
        bool IsPreferredBackupServer(string machineName);
        void PerformSwapActiveAndBackupServers();
    }
}
