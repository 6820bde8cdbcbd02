/*
 * Wraps a single integer ID as a serializable data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class MedicalGroupLdapMapId
    {
        [DataMember]
        public int ID { get; set; }
    }
}
