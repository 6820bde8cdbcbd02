/*
 * Works out which product this installation is and which machine is the active server for it, and
 * passes product queries and server-role changes to the internal security database. The product
 * name comes from the license when it is present and otherwise from settings, and the product ID
 * is then looked up from that name. The name, ID and active server are cached in static fields
 * shared by every instance; the cached server is replaced only by SetActiveServer. A machine is
 * active when its name matches the stored active server, and it is a backup when it is neither
 * active nor isolated. The first time a non-isolated machine finds it is not active, it records
 * itself as the preferred backup server.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltavex.Common.Configuration;
using Meltavex.HealthInformation.Data;

using Log = Meltavex.Instrumentation.Logging;
using Meltavex.Security.Data.Internal;
using Npgsql;

using static Meltavex.HealthInformation.Data.SecurityExtensions;

namespace Meltavex.Security
{
  public class ProductDataProvider : IProductDataInternal
  {
    public static IProductDataInternal Current = new ProductDataProvider();

    /// <summary>
    /// Null means the active server has not been looked up yet. It is looked up once and replaced
    /// by SetActiveServer.
    /// </summary>
    private static string _ActiveServer;
    /// <summary>
    /// Cached product ID, filled on the first read of ProductID and never cleared afterwards.
    /// </summary>
    private static int? _ProductID;
    private static string _ProductName;

    /// <summary>
    /// Process-wide flag that lets SetPreferredBackupServer run at most once, on the first
    /// IsActiveServer call that finds this machine neither active nor isolated.
    /// </summary>
    private static bool PreferredBackupServerIsSet = false;

    internal ProductDataProvider()
    {
    }

    public string ActiveServer
    {
      get
      {
        // Resolves lazily through GetActiveServer. When the product row has no active server, the
        // cache becomes an empty string, so the lookup is not repeated and the comparison in
        // IsActiveServer simply fails.
        if (_ActiveServer == null)
        {
          ((IProductData)this).GetActiveServer();
          if (_ActiveServer == null)
          {
            _ActiveServer = string.Empty;
          }
        }
        return _ActiveServer;
      }
    }

    public static int ProductID
    {
      get
      {
        if (!_ProductID.HasValue)
        {
          using var dbContext = new InternalSecurityReadOnlyContext();

          // Reading ProductName here may resolve the name from the license or from settings. If no
          // product row has that name, the value stays null and an exception is thrown, and the
          // next read queries the database again.
          _ProductID = dbContext.Products.Where(p => p.ProductName == ProductName).Select(p => (int?)p.ProductID).SingleOrDefault();
          if (!_ProductID.HasValue)
          {
            throw new ApplicationException("Unable to determine the product requesting authentication.");
          }
        }
        return _ProductID.Value;
      }
    }

    public static string ProductName
    {
      get
      {
        // The license name takes precedence; any exception while reading the license is logged as
        // a warning, and the settings fallback below is used instead.
        if (string.IsNullOrEmpty(_ProductName))
        {
          try
          {
            if (License.Exists && !string.IsNullOrEmpty(License.Current.SecurityProductName))
            {
              _ProductName = License.Current.SecurityProductName.Trim();
            }
          }
          catch (Exception exception)
          {
            Log.Default.Warning("Unable to determine the security context (product), using default.", exception, "ProductName", "/_/Security.Server/Implementation/ProductDataProvider.cs", 0x46);
          }
        }
        // Runs after the license attempt, so a missing license, an empty license name or a failure
        // all end with the configured product name.
        if (string.IsNullOrEmpty(_ProductName))
        {
          _ProductName = Meltavex.Common.Configuration.Settings.ProductName;
        }
        return _ProductName;
      }
    }

    private bool IsActiveServer()
    {
      // Machine names are compared ignoring case, so SRV01 and srv01 count as the same server.
      var isActive = string.Equals(ActiveServer, Environment.MachineName, StringComparison.CurrentCultureIgnoreCase);
      // Side effect: the first non-active check on a non-isolated machine registers this machine
      // as the preferred backup server.
      if (!IsIsolated() && !isActive && !PreferredBackupServerIsSet)
      {
        SetPreferredBackupServer();
        PreferredBackupServerIsSet = true;
      }

      return isActive;
    }

    private bool IsIsolated()
    {
      return Meltavex.Common.Configuration.ProductSettings.Current.IsIsolated;
    }

    private bool IsBackupServer()
    {
      // An isolated machine that is not active counts as neither active nor backup.
      return (!IsIsolated() && !IsActiveServer());
    }

    ProductInfo IProductData.GetProduct(int productID)
    {
      Log.Default.Verbose("Reading product.", productID);
      using var dbContext = new InternalSecurityReadOnlyContext();

      // SingleOrDefault gives null for an unknown ID, and that null is returned straight to the
      // caller.
      var record = dbContext.Products.SingleOrDefault(p => p.ProductID == productID);
      if (record == null)
      {
        return null;
      }

      return new ProductInfo()
      {
        Description = record.Description,
        ProductID = record.ProductID,
        ProductName = record.ProductName
      };
    }

    int? IProductData.GetProductID(string productName)
    {
      // Blocks on the shared async lookup; the inner awaits use ConfigureAwait(false), so their
      // continuations do not need the caller's synchronization context while this thread waits.
      return GetProductIDAsync(productName).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    async Task<int?> IProductData.GetProductIDAsync(string productName)
    {
      return await GetProductIDAsync(productName).ConfigureAwait(false);
    }

    private static async Task<int?> GetProductIDAsync(string productName)
    {
      Log.Default.Verbose("Reading product ID by name.", productName);
      using var dbContext = new InternalSecurityReadOnlyContext();

      var record = await dbContext.Products.SingleOrDefaultAsync(p => p.ProductName == productName ).ConfigureAwait(false);
      // Null when no product has this name.
      return record?.ProductID;
    }

    bool IProductData.IsActiveServer()
    {
      return IsActiveServer();
    }

    bool IProductData.IsIsolated()
    {
      return IsIsolated();
    }

    bool IProductData.IsBackupServer()
    {
      return (IsBackupServer());
    }

    string IProductData.GetActiveServer()
    {
      // Only the first call queries the database; later calls return the cached value, even when
      // it is the empty string set by the ActiveServer property.
      if (_ActiveServer == null)
      {
        _ActiveServer = ((IProductDataInternal)this).GetActiveServerForProduct(ProductName);
      }
      return _ActiveServer;
    }

    void IProductData.SetActiveServer(string machineName)
    {
      Log.Default.Notify(string.Format("Updating the active server for {0} to {1}.", ProductName, machineName));
      using var dbContext = new InternalSecurityContext();
      // The database is updated first and the cache only after that call returns, so a failed
      // update leaves the cached server unchanged.
      dbContext.ProductsSetActiveServerAsync(ProductName, machineName).GetAwaiter().GetResult();
      _ActiveServer = machineName;
    }

    ProductInfo IProductData.CreateProduct(string productName, string description)
    {

      // Blank descriptions are stored and returned as null.
      if (string.IsNullOrWhiteSpace(description))
      {
        description = null;
      }

      using var dbContext = new InternalSecurityReadOnlyContext();

      // An existing product is returned without altering its stored description; only a name with
      // no row leads to creation.
      var record = dbContext.Products.SingleOrDefault(p => p.ProductName == productName);
      if (record == null)
      {
        Log.Default.Verbose("Creating product.", productName, description);
        
        dbContext.ProductsInsertOrUpdateAsync(0, productName.Replace("'", "''"), description?.Replace("'", "''")).GetAwaiter().GetResult();
        // The new row is read back by name to obtain its generated ID and short name.
        record = dbContext.Products.Single(p => p.ProductName == productName);
      }

      // The returned name and description echo the arguments (the description may have been set to
      // null above) rather than the stored row's values.
      return new ProductInfo()
      {
        ProductID = record.ProductID,
        ProductName = productName,
        Description = description,
        ShortName = record.ShortName
      };
    }

    void IProductData.DeleteProduct(int productID)
    {
      // Products cannot be deleted through this provider; every call throws.
      throw new NotSupportedException();
    }

    UserInfo[] IProductData.GetUsers(int productID)
    {
      // Delegates to the user provider with a filter limited to this product.
      return UserDataProvider.Current.GetUsers(new UserFilter { ProductID = productID });
    }

    string IProductDataInternal.GetActiveServerForProduct(string productName)
    {
      using var dbContext = new InternalSecurityReadOnlyContext();

      // Null when the product is unknown or has no active server recorded.
      return dbContext.Products.Where(p => p.ProductName == productName).Select(p => p.ActiveServer).FirstOrDefault();
    }

    void IProductDataInternal.SetActiveServerForProduct(string productName, string serverName)
    {
      using var dbContext = new InternalSecurityContext();

      // Unlike SetActiveServer, this writes for any named product and leaves the cached active
      // server untouched.
      dbContext.ProductsSetActiveServerAsync(productName, serverName).GetAwaiter().GetResult();
    }

    bool IProductDataInternal.IsPreferredBackupServer()
    {
      return VerifyPreferredBackupServer(Environment.MachineName);
    }

    bool IProductDataInternal.IsPreferredBackupServer(string machineName)
    {
      return VerifyPreferredBackupServer(machineName);
    }

    void IProductDataInternal.PerformSwapActiveAndBackupServers()
    {
      Log.Default.Notify("Perform swap active and backup servers");
      using var dbContext = new InternalSecurityContext();

      // The swap happens entirely in the database; _ActiveServer is not cleared here, so this
      // process keeps its earlier cached value until SetActiveServer runs.
      dbContext.ProductsSwapActiveAndBackupServerAsync().GetAwaiter().GetResult();
    }

    private void SetPreferredBackupServer()
    {
      Log.Default.Verbose($"Updating the preferred backup server for {ProductName} to {Environment.MachineName}.");

      int recordsCommitted = 0;

      using var dbContext = new InternalSecurityContext();
      // The result is taken as the number of records changed; when it is zero, the notification
      // below is skipped.
      recordsCommitted = dbContext.ProductsSetPreferredBackupServerAsync(ProductName, Environment.MachineName).GetAwaiter().GetResult();
      
      if (recordsCommitted > 0)
        Log.Default.Notify($"The preferred backup server for {ProductName} has been updated to {Environment.MachineName}.");
    }

    private bool VerifyPreferredBackupServer(string machineName)
    {
      using var dbContext = new InternalSecurityReadOnlyContext();

      bool isPreferred = false;

      // The backup check applies to the current machine, whatever machineName is passed, and on
      // its first call it may register this machine as the preferred backup before the row is
      // read.
      if (IsBackupServer())
      {
        var record = dbContext.Products.SingleOrDefault(p => p.ProductName == ProductName);
        // The comparison with the stored preferred backup server ignores case, as in
        // IsActiveServer.
        if (record != null && string.Equals(record.PreferredBackupServer, machineName, StringComparison.CurrentCultureIgnoreCase))
        {
          isPreferred = true;
        }
      }

      return isPreferred;
    }
  }
}
