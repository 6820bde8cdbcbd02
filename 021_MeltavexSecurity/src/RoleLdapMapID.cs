/*
 * Wraps a single integer ID as a serializable data contract, like MedicalGroupLdapMapId.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RoleLdapMapID
    {
        [DataMember]
        public int ID { get; set; }            
    }
}
