/*
 * Describes a patient group by ID, name, description and a flag marking it as the default, with
 * virtual properties.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class PatientGroupInfo
    { 
        [DataMember]
        public virtual int PatientGroupID { get; set; }
        [DataMember]
        public virtual string Name { get; set; }
        [DataMember]
        public virtual string Description { get; set; }
        [DataMember]
        public virtual bool IsDefault { get; set; }
    }
}
