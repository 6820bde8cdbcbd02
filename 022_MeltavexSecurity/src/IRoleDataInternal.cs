namespace Meltavex.Security
{
    /// <summary>
    /// GetRoleID is nullable and scoped by product, so one role name can resolve differently per
    /// product or not at all.
    /// </summary>
    public interface IRoleDataInternal : IRoleData, IRoleOptions, IRoleLicensing
    {
        /// <summary>
        /// Gets the role ID of the role name and product id.
        /// </summary>
        int? GetRoleID(string roleName, int productID);
    }
}
