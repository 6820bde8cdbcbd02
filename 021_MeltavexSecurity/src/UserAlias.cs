/*
 * Carries a user account's fields together with an Alias string for binary and data contract
 * serialization. Unlike User, it has no IsLDAPUser member.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class UserAlias
    {
        #region Authorization

        #endregion

        #region Other Fields

        /// <summary>
        /// No member has an explicit Order, so the data contract writes the members alphabetically
        /// by name.
        /// </summary>
        [DataMember]
        public virtual int UserID { get; set; }

        [DataMember]
        public virtual string UserName { get; set; }

        [DataMember]
        public virtual string Alias { get; set; }


        [DataMember]
        public virtual bool Anonymous { get; set; }

        [DataMember]
        public virtual string FirstName { get; set; }        

        [DataMember]
        public virtual string LastName { get; set; }

        [DataMember]
        public virtual string HomePhone { get; set; }

        [DataMember]
        public virtual string WorkPhone { get; set; }

        [DataMember]
        public virtual string Domain { get; set; }

        [DataMember]
        public virtual string Email { get; set; }

        [DataMember]
        public virtual bool UseADAuthentication { get; set; }

        [DataMember]
        public virtual bool IsVisible { get; set; }

        [DataMember]
        public virtual bool NonHumanAccount { get; set; }

        [DataMember]
        public virtual DateTime LastLoginDate { get; set; }

        /// <summary>
        /// Nullable, unlike the other two dates, so it can hold no date at all.
        /// </summary>
        [DataMember]
        public virtual DateTime? LastPasswordChangedDate { get; set; }

        [DataMember]
        public virtual DateTime CreatedOnDate { get; set; }

        [DataMember]
        public virtual bool AccountIsLocked { get; set; }

        [DataMember]
        public virtual bool PasswordRequiresChange { get; set; }

        [DataMember]
        public virtual bool AllowAutoLogin { get; set; }

        /// <summary>
        /// Not virtual, unlike every other member here, so a derived type cannot override it.
        /// </summary>
        [DataMember]
        public Boolean IsVendor { get; set; }
        #endregion
    }
}
