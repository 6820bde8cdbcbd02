/*
 * Links a group name to a role and carries the role's ID, name and product ID, so the pairing can
 * be sent as one serializable record.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RoleGroup
    {
        #region Authorization
        #endregion

        #region Other Fields
        [DataMember]
        public virtual string GroupName { get; set; }

        [DataMember]
        public virtual int RoleID { get; set; }

        [DataMember]
        public virtual string RoleName { get; set; }

        [DataMember]
        public virtual int ProductID { get; set; }
        #endregion
    }
}
