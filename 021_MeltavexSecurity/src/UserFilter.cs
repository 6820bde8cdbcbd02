/*
 * Holds optional user search criteria in public fields: identity and contact text, date ranges for
 * last login and creation, status flags, and product, role and group IDs.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class UserFilter
    {
        #region Public fields

        [DataMember]
        public int? UserID;
        [DataMember]
        public string UserName;
        [DataMember]
        public string FirstName;
        [DataMember]
        public string LastName;
        [DataMember]
        public string HomePhone;
        [DataMember]
        public string WorkPhone;
        [DataMember]
        public string Domain;
        [DataMember]
        public string Email;
        [DataMember]
        public bool? ActiveDirectoryUser;
        /// <summary>
        /// Minimum and maximum pairs form ranges; each bound is nullable, so either one can be left
        /// null.
        /// </summary>
        [DataMember]
        public DateTime? LastLoginMinimum;
        [DataMember]
        public DateTime? LastLoginMaximum;
        [DataMember]
        public DateTime? CreatedOnMinimum;
        [DataMember]
        public DateTime? CreatedOnMaximum;
        [DataMember]
        public bool? AccountIsLocked;
        [DataMember]
        public bool? PasswordRequiresChange;
        [DataMember]
        public string Product;
        [DataMember]
        public int? ProductID;
        [DataMember]
        public int? RoleID;
        [DataMember]
        public int? MedicalGroupID;
        [DataMember]
        public bool? IsVendor;
        /// <summary>
        /// The data contract serializer skips field initializers, so a deserialized filter whose
        /// message lacks IsVisible or IsNonHumanAccount holds null here, not true or false.
        /// </summary>
        [DataMember]
        public bool? IsVisible = true;
        [DataMember]
        public bool? IsNonHumanAccount = false;

        #endregion
    }
}
