/*
 * Serializable facility record holding identity, description, default flag, contact and address
 * fields, and a modification time.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class FacilityInfo
    {
        #region Public Properties

        [DataMember]
        public int FacilityID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Nullable, so a facility can have no default patient group, kept distinct from any
        /// numeric ID.
        /// </summary>
        [DataMember]
        public int? DefaultPatientGroupID { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public string ContactName { get; set; }

        [DataMember]
        public string Address1 { get; set; }

        [DataMember]
        public string Address2 { get; set; }

        [DataMember]
        public string City { get; set; }

        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string Zip { get; set; }

        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string Fax { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string WebAddress { get; set; }

        /// <summary>
        /// A plain DateTime with no zone conversion here, so whether it holds local or UTC time
        /// depends on the code that sets it.
        /// </summary>
        [DataMember]
        public DateTime ModifiedTime { get; set; }

        #endregion
    }
}
