/*
 * Carries a role's ID, name and description, together with the ID of the product the role belongs
 * to, for binary and data contract serialization.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class Role
    {
        #region Authorization

        #endregion

        #region Other Fields

        [DataMember]
        public virtual int RoleID { get; set; }

        [DataMember]
        public virtual string RoleName { get; set; }

        [DataMember]
        public virtual string Description { get; set; }

        [DataMember]
        public virtual int ProductID { get; set; }
        
        #endregion
    }
}
