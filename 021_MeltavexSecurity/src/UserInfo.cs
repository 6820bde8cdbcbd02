/*
 * Describes one user account: identity and contact details, authentication kind flags, login,
 * password and creation dates, lock and password-change status, and the account type.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class UserInfo
    {
        [DataMember]
        public int UserID { get; set; }
        [DataMember]
        public string UserName { get; set; }
        /// <summary>
        /// Anonymous is a plain flag beside UserID; nothing here clears the other members when it
        /// is set.
        /// </summary>
        [DataMember]
        public bool Anonymous { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string HomePhone { get; set; }
        [DataMember]
        public string WorkPhone { get; set; }
        [DataMember]
        public string Domain { get; set; }
        [DataMember]
        public string Email { get; set; }
        /// <summary>
        /// UseADAuthentication and IsLdapUser are separate flags, and nothing here keeps them
        /// consistent with each other or with OID.
        /// </summary>
        [DataMember]
        public bool UseADAuthentication { get; set; }
        /// <summary>
        /// UserFilter has IsVisible and IsNonHumanAccount criteria whose names match these two
        /// flags.
        /// </summary>
        [DataMember]
        public bool IsVisible { get; set; }
        [DataMember]
        public bool NonHumanAccount { get; set; }
        /// <summary>
        /// LastLoginDate cannot be null and is DateTime.MinValue when never set, while
        /// LastPasswordChangedDate can be null.
        /// </summary>
        [DataMember]
        public DateTime LastLoginDate { get; set; }
        [DataMember]
        public DateTime? LastPasswordChangedDate { get; set; }
        [DataMember]
        public DateTime CreatedOnDate { get; set; }
        [DataMember]
        public bool AccountIsLocked { get; set; }
        [DataMember]
        public bool PasswordRequiresChange { get; set; }
        [DataMember]
        public bool AllowAutoLogin { get; set; }
        [DataMember]
        public bool IsVendor { get; set; }
        [DataMember]
        public bool IsLdapUser { get; set; }
        /// <summary>
        /// The object ID of the user at the OpenID Connect identity provider; null for other users.
        /// </summary>
        [DataMember]
        public string OID { get; set; }
        /// <summary>
        /// The kind of account, a name of <see cref="AccountTypes"/>.
        /// </summary>
        [DataMember]
        public string AccountType { get; set; }
    }
}
