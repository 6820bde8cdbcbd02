/*
 * Carries a patient group's ID, name, description and default flag as a record that both binary
 * and data contract serialization can transmit.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
	[Serializable]
    [DataContract]
	public class PatientGroup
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
