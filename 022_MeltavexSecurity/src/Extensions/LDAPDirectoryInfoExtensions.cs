using System.Linq;

namespace Meltavex.Security.Extensions
{
    ///<summary>
    /// Extensions for LdapDirectoryInfo.
    ///</summary> 
    internal static class LDAPDirectoryInfoExtensions
    {
        ///<summary>
        /// Gets the list of user attributes from an LDAP configuration.
        ///</summary>
        public static string[] GetUserAttributes(this LdapDirectoryInfo ldapInfo)
        {
            // Always five entries in this fixed order, whether or not each attribute is
            // configured.
            return new string[] {
                ldapInfo.UserAccountNameAttribute,
                ldapInfo.UserNameAttribute,
                ldapInfo.UserGroupMembershipAttribute,
                ldapInfo.UserEmailAttribute,
                ldapInfo.UserBusinessphoneAttribute
            };
        }

        ///<summary>
        /// Gets the domain name from an LDAP's root distinguished name.
        ///</summary>
        public static string GetDomainFromRootDN(this LdapDirectoryInfo ldapInfo)
        {
            // Example: "DC=example,DC=com" becomes ".example,.com", then "example,.com", then
            // "example.com". A DN not starting with "DC=" (case-sensitive) gives "LDAP".
            var domain = ldapInfo.RootDN.StartsWith("DC=") ? ldapInfo.RootDN.Replace("DC=", ".") : "LDAP";
            // Drops the dot left by the leading "DC=".
            domain = domain.StartsWith(".") ? domain.Substring(1) : domain;
            // Removing the commas joins the labels with the dots that replaced each "DC=".
            domain = domain.Replace(",", "");
            return domain;
        }
    }
}
