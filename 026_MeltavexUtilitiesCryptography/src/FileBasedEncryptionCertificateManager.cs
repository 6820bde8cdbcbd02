/*
 * Supplies encryption and recovery certificates loaded from two named files through a pluggable
 * reader, which can take them from disk or from an assembly's embedded resources. Each lookup
 * reads and parses the file again, so nothing is cached between calls. The recovery subject name
 * separates the two roles: a file with that subject is refused as the encryption certificate, and
 * only such a file is accepted as the recovery certificate. Encryption requires both certificates,
 * and decryption returns whichever of them has the requested thumbprint.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Basic support for using a certificate in an explicit file.
    /// </summary>
    public class FileBasedEncryptionCertificateManager : IEncryptionCertificateManager, IEncryptionCertificateSource
    {
        /// <summary>
        /// Used when the constructor receives a null path; they are read at construction, so later
        /// changes do not affect existing instances.
        /// </summary>
        public static string DefaultEncryptionCertificateFileName;
        public static string DefaultRecoveryCertificateFileName;

        /// <summary>
        /// Implementations return null when the content cannot be found; GetCertificateByFilePath
        /// treats null and empty arrays alike as no certificate.
        /// </summary>
        public interface IFileCertificateReader
        {
            /// <summary>
            /// Reads the contents of a file.
            /// </summary>
            byte[] ReadContent(string fileName);
        }

        public class OnDiskFileReader : IFileCertificateReader
        {
            byte[] IFileCertificateReader.ReadContent(string fileName)
            {
                // A missing file yields null rather than an exception.
                return !File.Exists(fileName) ? null : File.ReadAllBytes(fileName);
            }
        }

        public class EmbededResourceReader : IFileCertificateReader
        {
            private readonly Assembly _resourceAssembly;

            public EmbededResourceReader(Assembly assembly)
            {
                _resourceAssembly = assembly;
            }

            byte[] IFileCertificateReader.ReadContent(string fileName)
            {
                if (string.IsNullOrWhiteSpace(fileName))
                    return null;

                // Takes the first manifest resource whose name ends with the given text, so a bare
                // file name matches regardless of the namespace prefix; if two resources share the
                // suffix, the first in the list wins.
                var resourceName = _resourceAssembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(fileName));

                if (string.IsNullOrWhiteSpace(resourceName))
                    return null;

                using (var stream = _resourceAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;

                    // Copied into a byte array so the resource stream can be disposed before
                    // returning.
                    using (var retval = new MemoryStream())
                    {
                        stream.CopyTo(retval);
                        return retval.ToArray();
                    }
                }
            }
        }

        private readonly string _encryptionCertificateFilePath;
        private readonly string _recoveryCertificateFilePath;
        private readonly IFileCertificateReader _certificateReader;

        public FileBasedEncryptionCertificateManager(IFileCertificateReader certificateReader, string encryptionCertificatePath, string recoveryCertificatePath)
        {
            _certificateReader = certificateReader;
            _encryptionCertificateFilePath = encryptionCertificatePath ?? DefaultEncryptionCertificateFileName;
            _recoveryCertificateFilePath = recoveryCertificatePath ?? DefaultRecoveryCertificateFileName;
        }

        private X509Certificate2 GetEncryptionCertificate()
        {
            var certificate = this.GetCertificateByFilePath(_encryptionCertificateFilePath);

            // A certificate whose subject is the recovery name is refused here even when it sits
            // at the encryption path.
            return (certificate == null || certificate.Subject == CertificateDistinguishedNameHelper.GetRecoveryCertSubjectName()) ? null : certificate;
        }

        private X509Certificate2 GetRecoveryCertificate()
        {
            var certificate = this.GetCertificateByFilePath(_recoveryCertificateFilePath);

            return (certificate != null && certificate.Subject == CertificateDistinguishedNameHelper.GetRecoveryCertSubjectName()) ? certificate : null;
        }

        X509Certificate2 IEncryptionCertificateSource.GetDecryptionCertificate(string thumbprint)
        {
            var certificate = this.GetEncryptionCertificate();

            // Tries the encryption certificate first, then the recovery certificate; each is read
            // from its file again.
            if (certificate != null && certificate.Thumbprint == thumbprint)
                return certificate;

            certificate = this.GetRecoveryCertificate();

            if (certificate != null && certificate.Thumbprint == thumbprint)
                return certificate;

            return null;
        }

        public bool HasEncryptionCertificates()
        {
            return (null != GetEncryptionCertificate());
        }

        public X509Certificate2[] GetEncryptionCertificates()
        {
            var certificate = this.GetEncryptionCertificate();

            // Both certificates must be present; instead of returning a partial array this throws.
            if (certificate != null && this.IsRecoveryCertificateAvailable())
                return new X509Certificate2[] { certificate, GetRecoveryCertificate() };

            throw new NotSupportedException("Both Encryption and Recovery certificates are required");
        }

        public bool IsRecoveryCertificateAvailable()
        {
            return (null != this.GetRecoveryCertificate());
        }

        private X509Certificate2 GetCertificateByFilePath(string filePath)
        {
            var certBytes = _certificateReader.ReadContent(filePath);

            if (certBytes == null || certBytes.Length == 0)
                return null;

            // Loaded with an empty password and exportable keys; each call creates a new
            // certificate object.
            return new X509Certificate2(certBytes, string.Empty, X509KeyStorageFlags.Exportable);
        }

        public bool ExcludeRecoveryCertificate { get; set; }

        /// <summary>
        /// Returns only the file name part of the stored path.
        /// </summary>
        public string EncryptionCertificateFileName { get { return Path.GetFileName(_encryptionCertificateFilePath); } }
        public string RecoveryCertificateFileName { get { return Path.GetFileName(_recoveryCertificateFilePath); } }
    }
}
