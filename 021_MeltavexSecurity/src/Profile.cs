/*
 * Stores one named profile property for a user within a product, with its value held as text, as
 * bytes, or both, and a last-update time.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class Profile
    {
        #region Constructors and Initializers
        [DataMember]
        public virtual int UserID { get; set; }
        [DataMember]
        public virtual int ProductID { get; set; }
        [DataMember]
        public virtual string PropertyName { get; set; }
        [DataMember]
        public virtual string PropertyValuesString { get; set; }
        [DataMember]
        public virtual byte[] PropertyValuesBinary { get; set; }
        [DataMember]
        public virtual DateTime LastUpdatedDate { get; set; }
        #endregion
    }
}
