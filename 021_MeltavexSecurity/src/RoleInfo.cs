/*
 * Describes a role within a product by role ID, product ID, name and description for
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RoleInfo
    {
        [DataMember]
        public int RoleID { get; set; }
        [DataMember]
        public int ProductID { get; set; }
        [DataMember]
        public string RoleName { get; set; }
        [DataMember]
        public string Description { get; set; }
    }
}
