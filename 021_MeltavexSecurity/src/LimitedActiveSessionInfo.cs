/*
 * Describes one active session: its user, product, authentication method, client address, scope,
 * creation, expiry and last-activity times, and whether it is limited-use.
 */
using System;
using System.Runtime.Serialization;
using Meltavex.Security;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class LimitedActiveSessionInfo
    {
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
        public virtual int UserID { get; set; }
        [DataMember]
        public virtual string SessionScope { get; set; }
        /// <summary>
        /// IsLimitedUse and the nullable LimitedUseID are set independently; nothing in this class
        /// requires an ID when the flag is true.
        /// </summary>
        [DataMember]
        public virtual bool IsLimitedUse { get; set; }

        [DataMember]
        public virtual long? LimitedUseID { get; set; }

        public LimitedActiveSessionInfo()
        {
        }
    }
}
