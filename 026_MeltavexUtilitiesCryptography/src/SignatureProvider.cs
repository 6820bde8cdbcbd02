/*
 * Signs byte arrays and checks those signatures, putting SignatureContainer behind the
 * ISignatureProvider interface. Signing returns the container's UTF-8 JSON. Validation parses that
 * JSON, takes the verification key from the certificate manager or from an RSA public key given as
 * XML, and checks the SHA-1 signature over the carried data.
 */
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
            // With no public key, a container signed from a key container throws
            // NotSupportedException here.
            return Validate(signedBytes, out data, certificateManager, null);
        }

        private bool Validate(byte[] signedBytes, out byte[] data, ISigningCertificateManager certificateManager, string altPublicKey = null)
        {
            // A null parse result is reported as NullReferenceException; malformed JSON throws
            // from Newtonsoft itself.
            var props = SignatureContainer.GetContainer(signedBytes);
            if (props == null)
                throw new NullReferenceException("Unable to de-serialize");

            // A key-container signature can only be checked with the matching public key, so it is
            // refused without one.
            if (!props.FromCertificate && string.IsNullOrWhiteSpace(altPublicKey))
                throw new NotSupportedException("Unable to verify signature because it was not signed with a certificate and no public key was provided.");

            // Data is handed out before verification, so the caller receives it even when false is
            // returned; check the return value before using it.
            data = props.Data;

            var legit = false;
            if (props.FromCertificate)
            {
                var verificationCert = certificateManager.GetVerificationCertificate(props.Thumbprint);
                // A missing verification certificate is a failed check, not an exception.
                if (verificationCert == null)
                    return false;
                RSA rsaProvider = verificationCert.GetRSAPublicKey();
                legit = rsaProvider.VerifyData(data, props.Signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            else
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    // altPublicKey must be RSA key XML in the form FromXmlString reads.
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

    [Obsolete("Use SignatureProvider instead.")]
    public partial class SignedBytes
    {
    }
}
