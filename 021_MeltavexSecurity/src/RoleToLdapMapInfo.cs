/*
 * Pairs a role ID with an object GUID and an LDAP directory ID, alongside its own ID and a
 * modification time, matching the layout of MedicalGroupToLdapMapInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RoleToLdapMapInfo
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public int RoleID { get; set; }
        [DataMember]
        public Guid ObjectGuid { get; set; }
        [DataMember]
        public int LdapDirectoryID { get; set; }
        [DataMember]
        public DateTime ModifiedTimeUTC { get; set; }
    }
}
