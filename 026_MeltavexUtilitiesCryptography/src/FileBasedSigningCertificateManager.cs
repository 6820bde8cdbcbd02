/*
 * Serves one certificate, read through the encryption manager's file reader abstraction, for both
 * signing and verification. Every verification lookup returns that file's certificate whatever
 * thumbprint or filter is asked for, the file is read again on each call, and adding trusted
 * certificates throws NotSupportedException.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public class FileBasedSigningCertificateManager : ISigningCertificateManager
    {
        public static string DefaultCertificateFileName;

        private readonly string _certificateFileName;
        private readonly FileBasedEncryptionCertificateManager.IFileCertificateReader _certificateReader;

        public FileBasedSigningCertificateManager(FileBasedEncryptionCertificateManager.IFileCertificateReader certificateReader) : this(certificateReader, null)
        {
        }

        public FileBasedSigningCertificateManager(FileBasedEncryptionCertificateManager.IFileCertificateReader certificateReader, string certificateFileName)
        {
            _certificateReader = certificateReader;
            // A null name falls back to the static default as it stands at construction time.
            _certificateFileName = certificateFileName ?? DefaultCertificateFileName;
        }

        void ISigningCertificateManager.AddInstanceTrustedCertificates(params X509Certificate2[] certificates)
        {
            throw new NotSupportedException();
        }

        X509Certificate2 ISigningCertificateManager.GetSigningCertificate()
        {
            return GetCertificateByFileName(_certificateFileName);
        }

        X509Certificate2 ISigningCertificateManager.GetVerificationCertificate(string thumbprint)
        {
            // The thumbprint is not compared; the caller's signature check decides whether this
            // certificate fits.
            return GetCertificateByFileName(_certificateFileName);
        }

        X509Certificate2 ISigningCertificateManager.GetVerificationCertificate(CertificateFilter certificateFilter)
        {
            return GetCertificateByFileName(_certificateFileName);
        }

        bool ISigningCertificateManager.HasSigningCertificate()
        {
            return null != GetCertificateByFileName(_certificateFileName);
        }

        private X509Certificate2 GetCertificateByFileName(string fileName)
        {
            var certBytes = _certificateReader.ReadContent(fileName);

            if (certBytes == null || certBytes.Length == 0)
                return null;

            // Empty password and exportable keys, as in the encryption manager's loader.
            return new X509Certificate2(certBytes, string.Empty, X509KeyStorageFlags.Exportable);
        }
    }
}
