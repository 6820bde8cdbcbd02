/*
 * Records one use of a named feature within a session, keyed by session ID and stamped with
 * CreatedUtc, as a serializable data contract with overridable properties.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents FeatureUsage (usage stats).
    /// </summary>
    [Serializable]
    [DataContract]
    public class FeatureUsage
    {
        #region Public Virtual Properties

        [DataMember]
        public virtual Guid SessionID { get; set; }

        [DataMember]
        public virtual string Feature { get; set; }

        [DataMember]
        public virtual DateTime CreatedUtc { get; set; }

        #endregion
    }
}
