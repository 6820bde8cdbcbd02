/*
 * Pairs a GUID with a group distinguished name string for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class LdapGroupDNInfo
    {
        [DataMember]
        public Guid ID { get; set; }
        [DataMember]
        public string GroupDN { get; set; }
    }
}
