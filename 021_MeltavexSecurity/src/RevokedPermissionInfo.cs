/*
 * Pairs a role ID with the name of a permission revoked from that role.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RevokedPermissionInfo
    {
        [DataMember]
        public int RoleID { get; set; }
        [DataMember]
        public string Permission { get; set; }
    }
}
