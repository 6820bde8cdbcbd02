using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public class SignatureProvider : ISignatureProvider
    {
        [Obsolete]
        public static ISignatureProvider Create()
        {
            return new SignatureProvider();
        }

        private byte[] SignBytes(byte[] data, ISigningCertificateManager certificateManager, string altKeyName = null)
        {
            var signature = new SignatureContainer(data, certificateManager, altKeyName);
            return signature.GetContainer();
        }

        bool ISignatureProvider.ValidateSignature(byte[] signedBytes, out byte[] data, ISigningCertificateManager certificateManager)
        {
            return Validate(signedBytes, out data, certificateManager, null);
        }

        private bool Validate(byte[] signedBytes, out byte[] data, ISigningCertificateManager certificateManager, string altPublicKey = null)
        {
            var props = SignatureContainer.GetContainer(signedBytes);
            if (props == null)
                throw new NullReferenceException("Unable to de-serialize");

            if (!props.FromCertificate && string.IsNullOrWhiteSpace(altPublicKey))
                throw new NotSupportedException("Unable to verify signature because it was not signed with a certificate and no public key was provided.");

            data = props.Data;

            var legit = false;
            if (props.FromCertificate)
            {
                RSA rsaProvider = certificateManager.GetVerificationCertificate(props.Thumbprint).GetRSAPublicKey();
                legit = rsaProvider.VerifyData(data, props.Signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            else
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    RSA.FromXmlString(altPublicKey);
                    legit = RSA.VerifyData(data, SHA1.Create(), props.Signature);
                }
            }

            return legit;
        }

        byte[] ISignatureProvider.SignBytes(byte[] data, ISigningCertificateManager certificateManager)
        {
            return SignBytes(data, certificateManager);
        }

        byte[] ISignatureProvider.SignBytes(byte[] data, ISigningCertificateManager certificateManager, string altKeyName)
        {
            return SignBytes(data, certificateManager, altKeyName);
        }

        bool ISignatureProvider.ValidateSignature(byte[] signedBytes, out byte[] data, ISigningCertificateManager certificateManager, string altPublicKey)
        {
            return Validate(signedBytes, out data, certificateManager, altPublicKey);
        }
    }

    [Serializable]
    [Obsolete("Use SignatureProvider instead.")]
    public class SignedBytes
    {
        private readonly short _version;
        private readonly string _algId;
        private readonly string _thumbprint;
        private readonly byte[] _signature;
        private readonly bool _fromCert;
        private readonly byte[] _data;

        public string AlgorithmIdentifier => _algId;
        public byte[] Data => _data;
        public bool FromCertificate => _fromCert;
        public byte[] Signature => _signature;
        public string Thumbprint => _thumbprint;
        public short Version => _version;

        private SignedBytes(byte[] data, ISigningCertificateManager certificateManager, string altKeyContainerName)
        {
            _fromCert = true;

            if (data == null)
                throw new ArgumentNullException(nameof(data));


            X509Certificate2 cert = null;
            if (certificateManager != null)
            {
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
                if (string.IsNullOrWhiteSpace(altKeyContainerName))
                    throw new ArgumentNullException(nameof(certificateManager));

                _fromCert = false;
            }

            using (SHA1CryptoServiceProvider sha1Hasher = new SHA1CryptoServiceProvider())
            {
                if (FromCertificate)
                {
                    using (RSACryptoServiceProvider crypto = (RSACryptoServiceProvider)cert.PrivateKey)
                    {
                        _algId = crypto.SignatureAlgorithm;
                        _signature = crypto.SignData(data, sha1Hasher);
                        _thumbprint = cert.Thumbprint;
                    }
                }
                else
                {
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

        public static SignedBytes SignBytes(byte[] data, ISigningCertificateManager certificateManager)
        {
            return new SignedBytes(data, certificateManager, null);
        }

        public static SignedBytes SignBytes(byte[] data, ISigningCertificateManager certificateManager, string altKeyName)
        {
            return new SignedBytes(data, certificateManager, altKeyName);
        }
    }
}
