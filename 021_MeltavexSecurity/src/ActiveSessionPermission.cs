/*
 * Pairs one session ID with one permission string as a serializable data contract, so a session
 * with several permissions needs one instance per permission.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents ActiveSessionPermission.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ActiveSessionPermission
    {
        #region Public Virtual Properties

        [DataMember]
        public virtual Guid SessionID { get; set; }

        [DataMember]
        public virtual string Permission { get; set; }

        #endregion
    }
}
