/*
 * Maps an alias string to a facility's ID and name as a serializable data contract whose members
 * go out under their property names.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class FacilityAliasInfo
    {
        #region Public Properties

        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string FacilityName { get; set; }

        [DataMember]
        public int FacilityID { get; set; }

        #endregion
    }
}
