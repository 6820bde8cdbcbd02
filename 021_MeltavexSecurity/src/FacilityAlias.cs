/*
 * Carries a facility under an alias name, with the same members as Facility plus Alias, all
 * serialized through the data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// Does not derive from Facility; the members are repeated, so a member added to or renamed in
    /// one class does not appear in the other.
    /// </summary>
    [Serializable]
    [DataContract]
    public class FacilityAlias
    {
        #region Constructors and Initializers

        [DataMember]
        public virtual int FacilityID { get; set; }
        /// <summary>
        /// Alias is the only member this class adds to the Facility set.
        /// </summary>
        [DataMember]
        public virtual string Alias { get; set; }
        [DataMember]
        public virtual string Name { get; set; }
        [DataMember]
        public virtual string Description { get; set; }
        /// <summary>
        /// Nullable, as in Facility, so having no default patient group is a valid state.
        /// </summary>
        [DataMember]
        public virtual int? DefaultPatientGroupID { get; set; }
        [DataMember]
        public virtual string ContactName { get; set; }
        [DataMember]
        public virtual string Address1 { get; set; }
        [DataMember]
        public virtual string Address2 { get; set; }
        [DataMember]
        public virtual string City { get; set; }
        [DataMember]
        public virtual string State { get; set; }
        [DataMember]
        public virtual string Zip { get; set; }
        [DataMember]
        public virtual string Phone { get; set; }
        [DataMember]
        public virtual string Fax { get; set; }
        [DataMember]
        public virtual string Email { get; set; }
        [DataMember]
        public virtual string WebAddress { get; set; }
        [DataMember]
        public virtual byte[] LargeImage { get; set; }
        [DataMember]
        public virtual string LargeImageFormat { get; set; }
        [DataMember]
        public virtual byte[] SmallImage { get; set; }
        [DataMember]
        public virtual string SmallImageFormat { get; set; }
        /// <summary>
        /// Not nullable; left unset it is DateTime.MinValue.
        /// </summary>
        [DataMember]
        public virtual DateTime ModifiedTime { get; set; }
        [DataMember]
        public virtual bool IsDefault { get; set; }

        public FacilityAlias()
        {
        }

        #endregion
    }
}
