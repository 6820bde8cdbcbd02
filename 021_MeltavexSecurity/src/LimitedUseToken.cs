using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// A limited-use token: a URL key (or parameter UID) that logs its holder in for a limited number of uses or time,
    /// optionally behind a security challenge.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LimitedUseToken
    {
        [DataMember]
        public long ID { get; set; }
        [DataMember]
        public string Key { get; set; }
        [DataMember]
        public Guid? ParameterUID { get; set; }
        /// <summary>
        /// The JSON parameters of the token (what it gives access to).
        /// </summary>
        [DataMember]
        public string Parameters { get; set; }
        /// <summary>
        /// The response the security challenge requires; stored only as its hash.
        /// </summary>
        [DataMember]
        public string RequiredResponse { get; set; }
        [DataMember]
        public bool? ResponseCaseInsensitive { get; set; }
        [DataMember]
        public int? RequiredResponseAttempts { get; set; }
        [DataMember]
        public DateTime? LockoutUtc { get; set; }
        [DataMember]
        public int? LockoutAttemptThreshold { get; set; }
        [DataMember]
        public DateTime? ExpirationUtc { get; set; }
        /// <summary>
        /// The product's ID; 0 means the product is given by <see cref="Product"/>.
        /// </summary>
        [DataMember]
        public int ProductId { get; set; }
        [DataMember]
        public string Product { get; set; }
        /// <summary>
        /// The name the token's sessions are audited under.
        /// </summary>
        [DataMember]
        public string AuditAs { get; set; }
        [DataMember]
        public int TotalUses { get; set; }
        [DataMember]
        public int? MaximumUses { get; set; }
        [DataMember]
        public DateTime CreatedUTC { get; set; }
        [DataMember]
        public DateTime UpdatedUTC { get; set; }
    }
}
