/*
 * Carries one stored profile property for a user and product, with the value held as a string, as
 * bytes, or both, plus the time it was last updated.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
   [DataContract]
    public class ProfileInfo
    {
        [DataMember]
        public Int32 UserID { get; set; }

        [DataMember]
        public Int32 ProductID { get; set; }

        [DataMember]
        public String PropertyName { get; set; }

        [DataMember]
        public String PropertyValuesString { get; set; }

        [DataMember]
        public Byte[] PropertyValuesBinary { get; set; }

        [DataMember]
        public DateTime LastUpdatedDate { get; set; }
    }
}
