/*
 * Describes a medical group by ID, name, description and a tenant filter string, as virtual
 * properties a derived type can override.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class MedicalGroup
    {
        [DataMember]
        public virtual int MedicalGroupID { get; set; }
        [DataMember]
        public virtual string MedicalGroupName { get; set; }
        [DataMember]
        public virtual string Description { get; set; }
        [DataMember]
        public virtual string TenantFilter { get; set; }
    }
}
