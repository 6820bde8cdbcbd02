using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// User attributes read from LDAP with the names of the roles and medical groups that the user maps to.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LdapUserDetailInfo : LdapUserInfo
    {
        [DataMember]
        public string[] RoleNames { get; set; }
        [DataMember]
        public string[] MedicalGroupNames { get; set; }
    }
}
