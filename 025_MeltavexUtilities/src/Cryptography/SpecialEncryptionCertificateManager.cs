/*
 * Offers one fixed encryption certificate held as raw bytes and supports no decryption or recovery
 * certificate.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public class SpecialEncryptionCertificateManager : IEncryptionCertificateManager
    {
        readonly byte[] _cert;

        public SpecialEncryptionCertificateManager(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                _cert = null;
                return;
            }
            // RawData holds only the certificate encoding without any private key, so every copy
            // built from it carries the public key alone.
            _cert = certificate.RawData;
        }

        public X509Certificate2 GetDecryptionCertificate(string thumbprint)
        {
            throw new NotSupportedException("Decryption is not supported for this type.");
        }

        public X509Certificate2[] GetEncryptionCertificates()
        {
            // each time we create a new one with just the public key.
            var newcert = new X509Certificate2(_cert);
            return new[] {newcert};
        }

        public bool IsRecoveryCertificateAvailable()
        {
            return false;
        }

        public bool HasEncryptionCertificates()
        {
            // False only when the constructor received null.
            return _cert != null;
        }

        public bool ExcludeRecoveryCertificate
        {
            get { return true; }
            set
            {
                // Setting true is accepted and ignored; setting false throws, since this type
                // never includes a recovery certificate.
                if (!value)
                {
                    throw new NotSupportedException("Recovery certificates are not supported for this type.");
                }
            }
        }
    }
}
