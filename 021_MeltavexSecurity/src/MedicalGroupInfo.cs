/*
 * Carries the same four medical group members as MedicalGroup, but as non-virtual properties in a
 * separate class with no inheritance between them.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class MedicalGroupInfo
    {
        [DataMember]
        public int MedicalGroupID { get; set; }
        [DataMember]
        public string MedicalGroupName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string TenantFilter { get; set; }

    }
}
