/*
 * Holds optional facility search criteria as public serialized fields, including a patient group
 * ID; every field can be left null.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class FacilityFilter
    {
        #region Public fields

        [DataMember]
        public int? FacilityID;
        [DataMember]
        public string Name;
        [DataMember]
        public string Description;
        [DataMember]
        public int? AssociatedPatientGroup;

        #endregion
    }
}
