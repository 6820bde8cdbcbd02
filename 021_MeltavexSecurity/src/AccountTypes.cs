namespace Meltavex.Security
{
    /// <summary>
    /// The kinds of user accounts (stored by name in UserInfo.AccountType).
    /// </summary>
    public enum AccountTypes
    {
        /// <summary>
        /// An account created and managed in the product (also LDAP users).
        /// </summary>
        GeneralUser,
        /// <summary>
        /// An account created for a user verified by an OpenID Connect identity provider.
        /// </summary>
        Verified
    }
}
