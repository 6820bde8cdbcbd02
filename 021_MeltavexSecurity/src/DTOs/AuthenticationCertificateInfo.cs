using System;
using System.Runtime.Serialization;

namespace Meltavex.Security.DTOs
{
    /// <summary>
    /// A client certificate linked to a user (a row of shared.authentication_certificates).
    /// </summary>
    [Serializable]
    [DataContract]
    public class AuthenticationCertificateInfo
    {
        [DataMember]
        public int CertificateID { get; set; }
        [DataMember]
        public int UserID { get; set; }
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string SerialNo { get; set; }
        /// <summary>
        /// The public key of the certificate (RSA key XML).
        /// </summary>
        [DataMember]
        public string PublicKey { get; set; }
        [DataMember]
        public string Thumbprint { get; set; }
        [DataMember]
        public string Issuer { get; set; }
        [DataMember]
        public DateTime? NotBeforeUtc { get; set; }
        [DataMember]
        public DateTime? NotAfterUtc { get; set; }
    }
}
