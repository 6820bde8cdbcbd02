/*
 * Records one permission string withdrawn from a role, keyed by the role's ID, as a serializable
 * data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RevokedPermission
    {
        #region Authorization

        #endregion

        #region Other Fields

        [DataMember]
        public virtual int RoleID { get; set; }

        [DataMember]
        public virtual string Permission { get; set; }
        
        #endregion
    }
}
