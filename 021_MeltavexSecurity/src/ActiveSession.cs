/*
 * Carries one session record as a plain data object: the user, product, IP address and
 * authentication method, plus its creation, last-activity and expiry times. [Serializable] and
 * [DataContract] let it travel through both binary and data-contract serialization. Every property
 * is an unnamed [DataMember], so renaming one changes the wire contract.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents ActiveSession.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ActiveSession
    {
        #region Constructors

        public ActiveSession() { }

        #endregion

        #region Public Virtual Properties

        [DataMember]
        public virtual int AuthenticationMethodID { get; set; }

        [DataMember]
        public virtual DateTime CreatedOnDate { get; set; }

        [DataMember]
        public virtual DateTime Expiration { get; set; }

        [DataMember]
        public virtual string IPAddress { get; set; }

        [DataMember]
        public virtual DateTime LastActivity { get; set; }

        [DataMember]
        public virtual int ProductID { get; set; }

        [DataMember]
        public virtual Guid? RootSessionID { get; set; }

        [DataMember]
        public virtual Guid SessionID { get; set; }

        [DataMember]
        public virtual int UserID { get; set; }

        [DataMember]
        public virtual string SessionScope { get; set; }

        [DataMember]
        public virtual bool IsLimitedUse { get; set; }

        [DataMember]
        public virtual long? LimitedUseID { get; set; }

        #endregion
    }
}
