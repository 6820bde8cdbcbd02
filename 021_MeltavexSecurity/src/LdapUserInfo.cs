using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// User attributes read from LDAP, with the role and medical group ids that the user maps to.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LdapUserInfo
    {
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string HomePhone { get; set; }
        [DataMember]
        public string OfficePhone { get; set; }
        [DataMember]
        public string Email { get; set; }
        /// <summary>
        /// The domain of the user's directory (from its root DN; "LDAP" when it has none).
        /// </summary>
        [DataMember]
        public string DomainName { get; set; }
        /// <summary>
        /// Ids of roles and medical groups matched from the user's directory groups.
        /// </summary>
        [DataMember]
        public int[] RoleIds { get; set; }
        [DataMember]
        public int[] MedicalGroupIds { get; set; }
    }
}
