/*
 * Pairs a medical group ID with an object GUID and an LDAP directory ID, alongside its own ID and
 * a modification time.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class MedicalGroupToLdapMapInfo
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public int MedicalGroupID { get; set; }
        [DataMember]
        public Guid ObjectGuid { get; set; }
        [DataMember]
        public int LdapDirectoryID { get; set; }
        [DataMember]
        public DateTime ModifiedTimeUTC { get; set; }
    }
}
