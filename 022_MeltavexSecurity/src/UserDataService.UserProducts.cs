/*
 * Manages which products a user is authorized for. Each change goes through a private async method
 * in a fixed order: an app-permission check, then the admin-protection check, then a comparison of
 * the current state with the requested one, and only then the write and the audit. The overload
 * without a product ID targets ProductDataProvider.ProductName and needs SaveUsers. The overload
 * with a product ID resolves the product and needs RemoteAdmin. Queries and license-agreement
 * members forward to _Users, some with no authorization call.
 */
using Meltavex.Security.Extensions;
using System;
using System.Threading.Tasks;

namespace Meltavex.Security;

public partial class UserDataService : IUserProducts
{
    ProductInfo[] IUserProducts.GetProducts(int userID)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserProducts)_Users).GetProducts(userID);
    }

    /// <summary>
    /// The sync members block on the private async versions; GetResult rethrows the first exception
    /// directly.
    /// </summary>
    void IUserProducts.AuthorizeUser(int userID, bool userIsAuthorized) =>
        AuthorizeUserAsync(userID, userIsAuthorized)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

    async Task IUserProducts.AuthorizeUserAsync(int userID, bool userIsAuthorized) =>
        await AuthorizeUserAsync(userID, userIsAuthorized)
            .ConfigureAwait(false);

    private async Task AuthorizeUserAsync(int userID, bool userIsAuthorized)
    {
        await AuthorizationProvider.Current
            .AuthorizeAppPermissionAsync(Permission.SaveUsers)
            .ConfigureAwait(false);

        // This runs only after the SaveUsers check succeeds, and it can still throw when the
        // target user is protected.
        await AuthorizedToModifyAdministratorUserAsync(userID)
            .ConfigureAwait(false);

        // Only a real change is written and audited. For example, authorizing a user who is
        // already authorized does nothing, so repeated calls add no duplicate audit entries.
        if (await ((IUserProducts)_Users).IsUserAuthorizedAsync(userID)
            .ConfigureAwait(false) != userIsAuthorized)
        {
            await ((IUserProducts)_Users).AuthorizeUserAsync(userID, userIsAuthorized)
                .ConfigureAwait(false);

            AuditUserAuthorization(userID, userIsAuthorized, ProductDataProvider.ProductName);
        }
    }

    void IUserProducts.AuthorizeUser(int userID, bool userIsAuthorized, int productID) =>
        AuthorizeUserAsync(userID, userIsAuthorized, productID)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

    async Task IUserProducts.AuthorizeUserAsync(int userID, bool userIsAuthorized, int productID) =>
        await AuthorizeUserAsync(userID, userIsAuthorized, productID)
            .ConfigureAwait(false);

    /// <summary>
    /// Unlike the two-argument version, this one demands RemoteAdmin rather than SaveUsers.
    /// </summary>
    private async Task AuthorizeUserAsync(int userID, bool userIsAuthorized, int productID)
    {
        await AuthorizationProvider.Current
            .AuthorizeAppPermissionAsync(Permission.RemoteAdmin)
            .ConfigureAwait(false);

        await AuthorizedToModifyAdministratorUserAsync(userID)
            .ConfigureAwait(false);

        /* Get product name from product ID */
        ProductInfo? product = ProductDataProvider.Current.GetProduct(productID);

        // The current state is checked by the product name from the lookup, but the change is made
        // by product ID. The audit below looks the product up again to get its name.
        if (await ((IUserProducts)_Users).IsUserAuthorizedAsync(userID,
            product.ProductName).ConfigureAwait(false) != userIsAuthorized)
        {
            await ((IUserProducts)_Users).AuthorizeUserAsync(userID, userIsAuthorized, productID)
                .ConfigureAwait(false);

            AuditUserAuthorization(userID, userIsAuthorized,
                ProductDataProvider.Current.GetProduct(productID).ProductName);
        }
    }

    /// <summary>
    /// The current-product queries make no authorization call, while the product-name overloads
    /// below call Authorize() first.
    /// </summary>
    bool IUserProducts.IsUserAuthorized(int userID) => ((IUserProducts)_Users).IsUserAuthorized(userID);

    async Task<bool> IUserProducts.IsUserAuthorizedAsync(int userID) => await ((IUserProducts)_Users).IsUserAuthorizedAsync(userID).ConfigureAwait(false);

    bool IUserProducts.IsUserAuthorized(int userID, string productName)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserProducts)_Users).IsUserAuthorized(userID, productName);
    }

    async Task<bool> IUserProducts.IsUserAuthorizedAsync(int userID, string productName)
    {
        AuthorizationProvider.Current.Authorize();
        return await ((IUserProducts)_Users).IsUserAuthorizedAsync(userID, productName).ConfigureAwait(false);
    }

    /// <summary>
    /// The license-agreement members forward directly to the provider with no authorization call.
    /// </summary>
    bool IUserProducts.GetLicenseAgreementAcceptance() =>
        ((IUserProducts)_Users).GetLicenseAgreementAcceptance();

    bool IUserProducts.GetLicenseAgreementAcceptance(int userID) =>
        ((IUserProducts)_Users).GetLicenseAgreementAcceptance(userID);

    void IUserProducts.SetLicenseAgreementAcceptance(bool accepted) =>
        ((IUserProducts)_Users).SetLicenseAgreementAcceptance(accepted);

    void IUserProducts.SetLicenseAgreementAcceptance(int userID, bool accepted) =>
        ((IUserProducts)_Users).SetLicenseAgreementAcceptance(userID, accepted);
}
