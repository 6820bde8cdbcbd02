/*
 * Carries the same privilege members as MedicalGroupPrivilege, a long ID, group, product, name and
 * true-or-false value, as non-virtual properties in an unrelated class.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class MedicalGroupPrivilegeInfo
    {
        #region Constructors and Initializers
        [DataMember]
        public long ID { get; set; }            
        [DataMember]
        public int MedicalGroupID { get; set; }
        [DataMember]
        public int ProductID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public bool Value { get; set; }
        #endregion
    }
}
