using System;

namespace Meltavex.Security
{
    /// <summary>
    /// What a client sends to authenticate by its certificate.
    /// </summary>
    [Serializable]
    public class CertificateAuthenticationInfo
    {
        /// <summary>
        /// The raw data (DER) of the client's certificate.
        /// </summary>
        public byte[] CertificateRawData { get; set; }

        /// <summary>
        /// The friendly name of the calling machine.
        /// </summary>
        public string UserLocation { get; set; }

        /// <summary>
        /// True when the client reads the response in the legacy (Java compatible) serialization.
        /// </summary>
        public bool UseLegacySerialization { get; set; }
    }
}
