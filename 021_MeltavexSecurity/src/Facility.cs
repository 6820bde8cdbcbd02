/*
 * Describes a facility record with contact and address text, two optional images and a
 * modification time, as a data contract that binary serialization also accepts.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Meltavex.Security
{
    /// <summary>
    /// Every property is virtual, so a derived type can override any of them.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Facility
    {
        #region Constructors and Initializers

        [DataMember]
        public virtual int FacilityID { get; set; }
        [DataMember]
        public virtual string Name { get; set; }
        [DataMember]
        public virtual string Description { get; set; }
        /// <summary>
        /// Nullable, so a facility may have no default patient group.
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
        /// <summary>
        /// Image bytes and their format text are separate members; nothing here checks that a
        /// format is present when bytes are.
        /// </summary>
        [DataMember]
        public virtual byte[] LargeImage { get; set; }
        [DataMember]
        public virtual string LargeImageFormat { get; set; }
        [DataMember]
        public virtual byte[] SmallImage { get; set; }
        [DataMember]
        public virtual string SmallImageFormat { get; set; }
        /// <summary>
        /// Not nullable; an instance that never sets it keeps DateTime.MinValue.
        /// </summary>
        [DataMember]
        public virtual DateTime ModifiedTime { get; set; }
        [DataMember]
        public virtual bool IsDefault { get; set; }

        public Facility()
        {
        }

        #endregion
    }
}
