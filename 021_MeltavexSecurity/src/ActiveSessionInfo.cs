/*
 * Holds what is shown about a signed-in user's session: user ID and name, session ID, expiry,
 * scope, and the system and limited-use flags. It is a serializable data contract whose members go
 * out under their property names. Each property is virtual, so a subclass can override its
 * accessors.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents ActiveSessionInfo.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ActiveSessionInfo
    {
        #region Constructors

        public ActiveSessionInfo() { }

        #endregion

        #region Public Virtual Properties

        [DataMember]
        public virtual int UserID { get; set; }

        [DataMember]
        public virtual string UserName { get; set; }

        [DataMember]
        public virtual Guid SessionID { get; set; }

        [DataMember]
        public virtual DateTime Expiration { get; set; }

        [DataMember]
        public virtual bool IsSystem { get; set; }

        [DataMember]
        public virtual string SessionScope { get; set; }

        [DataMember]
        public virtual bool IsLimitedUse { get; set; }

        [DataMember]
        public virtual long? LimitedUseID { get; set; }

        #endregion
    }
}
