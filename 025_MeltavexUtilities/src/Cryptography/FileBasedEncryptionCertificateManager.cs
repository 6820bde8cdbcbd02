/*
 * Supplies an encryption certificate and a recovery certificate loaded from named files through a
 * pluggable reader, either from disk or from resources embedded in an assembly. Every query reads
 * the files again and builds new X509Certificate2 objects, so nothing is cached. The decryption,
 * encryption-list and recovery queries are explicit interface members and are reachable only
 * through an IEncryptionCertificateManager reference.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace Meltavex.Utilities.Cryptography
{
    public class FileBasedEncryptionCertificateManager : IEncryptionCertificateManager
    {
        // quick and dirty hook for brittle hard coded knowledge
        public static string DefaultEncryptionCertificateFileName;
        /// <summary>
        /// Like the field above, this is read only in the constructor when a name argument is null,
        /// so it must be set before instances are created.
        /// </summary>
        public static string DefaultRecoveryCertificateFileName;

        readonly string _encryptionCertificate;
        readonly string _recoveryCertificate;
        readonly IFileCertificateReader _fileCertificateReader;
        bool _excludeRecoveryCertificate;

        public FileBasedEncryptionCertificateManager(IFileCertificateReader certificateReader) : this(certificateReader, null, null)
        {
            
        }

        public FileBasedEncryptionCertificateManager(IFileCertificateReader certificateReader, string encryptionCertificate, string recoveryCertificate)
        {
            _fileCertificateReader = certificateReader;
            // A null argument takes the static default, which may itself be null. Both readers
            // here return null for a null name, so that certificate is then treated as absent.
            _encryptionCertificate = encryptionCertificate ?? DefaultEncryptionCertificateFileName;
            _recoveryCertificate = recoveryCertificate ?? DefaultRecoveryCertificateFileName;
        }

        X509Certificate2 GetEncryptionCertificate()
        {
            return LoadCertificate(_encryptionCertificate);
        }

        X509Certificate2 GetRecoveryCertificate()
        {
            return LoadCertificate(_recoveryCertificate);
        }

        /// <summary>
        /// Checks the encryption file first, then the recovery file, comparing thumbprints with
        /// ordinal string equality so that case must match; returns null when neither matches.
        /// </summary>
        X509Certificate2 IEncryptionCertificateManager.GetDecryptionCertificate(string thumbprint)
        {
            var certificate = GetEncryptionCertificate();

            if (certificate != null && certificate.Thumbprint == thumbprint)
            {
                return certificate;
            }

            certificate = GetRecoveryCertificate();

            if (certificate != null && certificate.Thumbprint == thumbprint)
            {
                return certificate;
            }

            return null;
        }

        public bool HasEncryptionCertificates()
        {
            return GetEncryptionCertificate() != null;
        }

        X509Certificate2[] IEncryptionCertificateManager.GetEncryptionCertificates()
        {
            // When the recovery certificate is excluded or missing, the array holds only the
            // encryption certificate; otherwise it holds the encryption certificate followed by
            // the recovery certificate.
            var recovery = _excludeRecoveryCertificate ? null : GetRecoveryCertificate();
            return recovery == null ? new[]{GetEncryptionCertificate()} : new[]{GetEncryptionCertificate(), recovery};
        }

        bool IEncryptionCertificateManager.IsRecoveryCertificateAvailable()
        {
            // Reports only whether the recovery file loads; the exclusion flag is applied in
            // GetEncryptionCertificates alone.
            return GetRecoveryCertificate() != null;
        }

        X509Certificate2 LoadCertificate(string fileName)
        {
            byte[] bytes = _fileCertificateReader.ReadContent(fileName);
            // Null or zero-length content means no certificate rather than an error.
            if (bytes == null || bytes.Length==0) { return null; }
            // The empty string is passed as the password and the keys are marked exportable, so a
            // PFX protected by any other password fails to load here.
            return new X509Certificate2(bytes, string.Empty, X509KeyStorageFlags.Exportable);
        }

        public bool ExcludeRecoveryCertificate
        {
            get { return _excludeRecoveryCertificate; }
            set { _excludeRecoveryCertificate = value; }
        }

        public class OnDiskFileReader : IFileCertificateReader
        {
            byte[] IFileCertificateReader.ReadContent(string fileName)
            {
                if (!File.Exists(fileName)) { return null; }
                return File.ReadAllBytes(fileName);
            }
        }

        public class EmbededResourceReader : IFileCertificateReader
        {
            readonly Assembly _asm;

            public EmbededResourceReader(Assembly assembly)
            {
                _asm = assembly;
            }

            byte[] IFileCertificateReader.ReadContent(string fileName)
            {
                // wild card match first file.
                if (string.IsNullOrWhiteSpace(fileName)) { return null; }
                // Takes the first resource whose name ends with the given text, so "enc.pfx"
                // matches both "App.Certs.enc.pfx" and "old-enc.pfx"; when two names share that
                // ending, whichever the assembly lists first wins.
                var resName = _asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(fileName));
                if (string.IsNullOrWhiteSpace(resName)) { return null; }
                using (var s = _asm.GetManifestResourceStream(resName))
                {
                    if (s == null) { return null; }

                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);

                        return ms.ToArray();
                    }
                }
            }
        }

        public interface IFileCertificateReader
        {
            byte[] ReadContent(string fileName);
        }
    }
}
