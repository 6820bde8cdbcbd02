/*
 * Signs a byte array and carries the data, signature, signer thumbprint and algorithm name as
 * JSON. The constructor prefers the signing certificate from the manager and otherwise uses a
 * named RSA key container; both paths sign with SHA-1. The instance GetContainer turns the object
 * into UTF-8 JSON, and the static GetContainer(byte[]) reverses it.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace Meltavex.Utilities.Cryptography
{
    public class SignatureContainer
    {
        /// <summary>
        /// Private readonly fields carry JsonProperty names so Newtonsoft serializes them and fills
        /// them back in through the private constructor.
        /// </summary>
        [JsonProperty("ver")] private readonly int _version;
        [JsonProperty("algId")] private readonly string _algId;
        [JsonProperty("thumbprint")] private readonly string _thumbprint;
        [JsonProperty("signature")] private readonly byte[] _signature;
        [JsonProperty("fromCert")] private readonly bool _fromCert;
        [JsonProperty("data")] private readonly byte[] _data;

        internal static readonly byte[] IsSignatureIdentifier = new byte[] { (byte)'N', (byte)'R', (byte)'E', (byte)'\u001d' };
        public static int DefaultVersion = 1;

        [JsonConstructor]
        private SignatureContainer()
        {
        }

        public SignatureContainer(byte[] data, ISigningCertificateManager certificateManager, string altKeyContainerName)
            : this()
        {
            // Set before the checks below and cleared only when the key container path is taken.
            _fromCert = true;

            if (data == null)
                throw new ArgumentNullException(nameof(data));

            X509Certificate2 cert = null;
            if (certificateManager != null)
            {
                // Any exception from the manager is swallowed and treated as no certificate, so
                // the key container path can still run.
                try
                {
                    cert = certificateManager.GetSigningCertificate();
                }
                catch (Exception)
                {
                }
            }

            if (cert == null)
            {
                // With neither a certificate nor a container name there is nothing to sign with,
                // reported against the certificateManager argument.
                if (string.IsNullOrWhiteSpace(altKeyContainerName))
                    throw new ArgumentNullException(nameof(certificateManager));

                _fromCert = false;
            }

            using (var sha1Hasher = SHA1.Create())
            {
                if (FromCertificate)
                {
                    // Signs the data with PKCS#1 padding; the thumbprint stored below lets the
                    // verifier look the same certificate up again.
                    RSA crypto = cert.GetRSAPrivateKey();
                    _algId = crypto.SignatureAlgorithm;
                    _signature = crypto.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

                    _thumbprint = cert.Thumbprint;
                }
                else
                {
                    // Opens the named CSP key container; with no certificate, the thumbprint is
                    // computed from the container's public key.
                    CspParameters cspp = new CspParameters();
                    cspp.KeyContainerName = altKeyContainerName;

                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspp))
                    {
                        _algId = rsa.SignatureAlgorithm;
                        _signature = rsa.SignData(data, sha1Hasher);

                        var publicKey = rsa.ExportParameters(includePrivateParameters: false);
                        _thumbprint = CryptoHelper.ComputeThumbprintForKey(publicKey);
                    }
                }

                _data = data;
                _version = 1;
            }
        }

        public string AlgorithmIdentifier => _algId;
        public byte[] Data => _data;
        public bool FromCertificate => _fromCert;
        public byte[] Signature => _signature;
        public string Thumbprint => _thumbprint;
        public int Version => _version;

        internal byte[] GetContainer()
        {
            return Encoding.UTF8.GetBytes(this.ToJson());
        }

        private string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        private static SignatureContainer FromJson(string text)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<SignatureContainer>(text);
        }

        /// <summary>
        /// Gets the signature container from raw byte data.
        /// </summary>
        public static SignatureContainer GetContainer(byte[] data)
        {
            // Expects the UTF-8 JSON produced by the instance GetContainer method.
            return FromJson(Encoding.UTF8.GetString(data));
        }
    }
}
