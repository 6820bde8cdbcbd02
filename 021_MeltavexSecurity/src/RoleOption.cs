/*
 * Carries a per-role session timeout value, keyed by the role's ID.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RoleOption
    {
        [DataMember]
        public virtual int RoleID { get; set; }

        [DataMember]
        public virtual int SessionTimeout { get; set; }
    }
}
