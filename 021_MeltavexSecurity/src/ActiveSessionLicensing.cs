/*
 * Groups a user, IP address and product with an optional session count as a serializable data
 * contract. Sessions is nullable, so a missing count stays distinct from zero.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents ActiveSessionLicensing.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ActiveSessionLicensing
    {
        #region Constructors

        public ActiveSessionLicensing() { }

        #endregion

        #region Public Virtual Properties

        [DataMember]
        public virtual int UserID { get; set; }

        [DataMember]
        public virtual string IPAddress { get; set; }

        [DataMember]
        public virtual int ProductID { get; set; }

        [DataMember]
        public virtual int? Sessions { get; set; }

        #endregion
    }
}
