/*
 * Records one named true-or-false privilege for a medical group within a product, as virtual
 * serialized properties.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class MedicalGroupPrivilege
    {
        #region Constructors and Initializers
        /// <summary>
        /// The ID is a long, wider than the int group and product IDs.
        /// </summary>
        [DataMember]
        public virtual long ID { get; set; }            
        [DataMember]
        public virtual int MedicalGroupID { get; set; }
        [DataMember]
        public virtual int ProductID { get; set; }
        [DataMember]
        public virtual string Name { get; set; }
        [DataMember]
        public virtual bool Value { get; set; }
        #endregion
    }
}
