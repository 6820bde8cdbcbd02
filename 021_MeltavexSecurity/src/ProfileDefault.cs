/*
 * Holds a product-wide default for a named profile property, with an optional key string, text and
 * binary values and its own ID.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class ProfileDefault
    {
        #region Constructors and Initializers
        [DataMember]
        public virtual int ProductID { get; set; }
        [DataMember]
        public virtual string PropertyName { get; set; }
        [DataMember]
        public virtual string OptionalKey { get; set; }
        [DataMember]
        public virtual string PropertyValuesString { get; set; }
        [DataMember]
        public virtual byte[] PropertyValuesBinary { get; set; }
        [DataMember]
        public virtual DateTime LastUpdatedDate { get; set; }
        /// <summary>
        /// Its place in the class does not matter on the wire: with no Order set, the data contract
        /// serializer writes members alphabetically.
        /// </summary>
        [DataMember]
        public virtual int ProfileDefaultID { get; set; }
        #endregion
    }
}
