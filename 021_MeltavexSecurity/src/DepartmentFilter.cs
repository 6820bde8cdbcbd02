/*
 * Holds optional department search criteria in public fields that both binary serialization and
 * data contract serialization carry.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class DepartmentFilter
    {
        #region Public fields

        [DataMember]
        public int? DepartmentID;
        [DataMember]
        public string DepartmentName;
        [DataMember]
        public string Description;
        [DataMember]
        public bool? Enabled;
        /// <summary>
        /// Starts null, so an unset array travels as null rather than as an empty array.
        /// </summary>
        [DataMember]
        public int[] MedicalGroupID = null;
        #endregion
    }
}
