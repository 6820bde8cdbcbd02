using System;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Certificate manager for encryption with a special case certificate
    /// </summary>
    public class SpecialEncryptionCertificateManager : IEncryptionCertificateManager
    {
        /// <summary>
        /// Create a new SpecialEncryptionCertificateManager
        /// </summary>
        /// <param name="certificate">Certificate to be used for encrypting</param>
        public SpecialEncryptionCertificateManager(X509Certificate2 certificate)
        {
            // Without a certificate, HasEncryptionCertificates returns false and
            // GetEncryptionCertificates has no bytes to build from, so check first.
            if (certificate == null)
            {
                _certificateData = null;
                return;
            }

            // Only the encoded public certificate is kept, so this manager never holds a private
            // key.
            _certificateData = certificate.RawData;
        }

        /// <summary>
        /// Exception is thrown if called.  Decryption cannot be done without the certificate with a private key.
        /// </summary>
        public X509Certificate2 GetDecryptionCertificate(string thumbprint)
        {
            // Decryption needs a private key, which the stored bytes never carry.
            throw new NotSupportedException("Decryption is not supported for this type.");
        }


        /// <summary>
        /// Returns an array with a single certificate
        /// </summary>
        /// <returns>Only one certificate in an array</returns>
        public X509Certificate2[] GetEncryptionCertificates()
        {
            // A new certificate object is built from the stored bytes on every call.
            return new[] { new X509Certificate2(_certificateData) };
        }

        /// <summary>
        /// Returns false as a recovery certificate cannot be used since it cannot be created from the public portion of a certificate.
        /// </summary>
        /// <returns>False</returns>
        public bool IsRecoveryCertificateAvailable()
        {
            return false;
        }

        /// <summary>
        /// Returns value indicating if the encryption certificate is here
        /// </summary>
        /// <returns>True if certificate data is available, otherwise false</returns>
        public bool HasEncryptionCertificates()
        {
            return _certificateData != null;
        }

        /// <summary>
        /// Must be true as a recovery certificate cannot be created from the public portion of a certificate.
        /// </summary>
        /// <value>True</value>
        public bool ExcludeRecoveryCertificate
        {
            get => true;
            set
            {
                // Only true is accepted. Setting false throws because recovery is never available
                // here.
                if (value)
                {
                    return;
                }

                throw new NotSupportedException("Recovery certificates are not supported for this type.");
            }
        }

        /// <summary>
        /// Byte array containing the certificate information.  This is to ensure that the certificate cannot be loaded from the local machine.
        /// </summary>
        private readonly byte[] _certificateData;
    }
}
