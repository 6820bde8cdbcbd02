using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Meltavex.Utilities;
using Meltavex.Utilities.Cryptography;
using Xunit;

namespace Meltavex.Tests.Utilities
{
    /// <summary>
    /// Encrypt/decrypt, sign/verify, and the certificate managers, filters and DN helper. The certificates carry the names the
    /// code's DN helper gives and sit in the stores its managers search; the test run is root, which the DN helper treats as the
    /// LSA (SYSTEM) user, so the host's MachineSID is set as a service host sets it.
    /// </summary>
    public sealed class CryptographyTests : IDisposable
    {
        private readonly TestCertificates _certificates = new TestCertificates();
        private static readonly string Site = CertificateDistinguishedNameHelper.GetMyCurrentSiteEncryptionCertSubjectName();
        private static readonly string Recovery = CertificateDistinguishedNameHelper.GetRecoveryCertSubjectName();

        private readonly string _machineSid = CertificateDistinguishedNameHelper.MachineSID;

        public CryptographyTests() => CertificateDistinguishedNameHelper.MachineSID = "S-1-5-21-1-2-3";

        public void Dispose()
        {
            CertificateDistinguishedNameHelper.MachineSID = _machineSid;
            _certificates.Dispose();
        }

        private X509Certificate2 AddSiteAndRecovery()
        {
            _certificates.Add(Recovery, StoreName.TrustedPeople, StoreLocation.LocalMachine);
            return _certificates.Add(Site, StoreName.My, StoreLocation.CurrentUser);
        }

        private static string[] Thumbprints(byte[] encrypted)
        {
            using (var stream = new MemoryStream(encrypted))
                return EncryptionHeader.GetHeader(stream).KeyInfo.Select(k => k.Thumbprint).ToArray();
        }

        // Text encrypted with the default manager is wrapped ("NRE" header) for this year's site certificate and the
        // recovery certificate, and decrypts back with the site certificate's private key from the store; so do streams.
        [Fact]
        public void DataEncryptedForTheSiteCertificateDecryptsBack()
        {
            var site = AddSiteAndRecovery();

            var encrypted = CryptoHelper.Encrypt("patient 42");

            Assert.True(EncryptionHelper.IsEncrypted(encrypted));
            Assert.Equal(2, Thumbprints(Convert.FromBase64String(encrypted)).Length);
            Assert.Contains(site.Thumbprint, Thumbprints(Convert.FromBase64String(encrypted)));
            Assert.Equal("patient 42", CryptoHelper.Decrypt(encrypted));

            var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            Assert.Equal(data, CryptoHelper.Decrypt(CryptoHelper.Encrypt(data)));
            var stream = CryptoHelper.GetEncryptionProvider().GetEncryptedStream(new MemoryStream(data), new EncryptionCertificateManager());
            var decrypted = new MemoryStream();
            EncryptedBytes.StartExtractData(stream, new EncryptionCertificateManager()).CopyTo(decrypted);
            Assert.Equal(data, decrypted.ToArray());
        }

        // Signed-then-encrypted data verifies back, in the JSON container (SignAndEncrypt) and in the BinaryFormatter
        // EncryptedBytes/SignedBytes form (SignAndEncryptWithKey, as 021 sends it), with certificates and with the local key pair.
        [Fact]
        public void SignedAndEncryptedDataVerifiesWithCertificatesAndWithTheLocalKey()
        {
            AddSiteAndRecovery();
            _certificates.Add(CertificateDistinguishedNameHelper.GetMyClientCertificateSubjectName(), StoreName.My, StoreLocation.CurrentUser);
            var signing = new SigningCertificateManager();
            var encryption = new EncryptionCertificateManager();
            var data = Encoding.UTF8.GetBytes("study 1.2.840");
            Assert.True(signing.HasSigningCertificate());

            var blob = CryptoHelper.SignAndEncrypt(data, signing, encryption);
            Assert.Equal(data, CryptoHelper.DecryptAndVerifySignature(blob, encryption, signing));

            var legacy = CryptoHelper.SignAndEncryptWithKey(data, signing, encryption).ToStream();
            Assert.Equal(data, CryptoHelper.DecryptAndVerifyWithKey(((MemoryStream)legacy).ToArray(), encryption, signing));

            var publicKey = new CryptoKeyManager().GetPublicKey();
            var withKey = CryptoHelper.SignAndEncryptWithKey(data, null, null, publicKey).ToBase64String();
            Assert.Equal(data, CryptoHelper.DecryptAndVerifyWithKey(Convert.FromBase64String(withKey), null, null, publicKey));
        }

        // A signature verifies only over the bytes that were signed and with the signer's public key, in both signature
        // formats (SignedBytes: BinaryFormatter, read by 013 MachineIdentifier; SignatureProvider: JSON).
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TamperedDataOrAnotherKeyFailsVerification(bool json)
        {
            var signer = new CspParameters { KeyContainerName = "MeltavexTests.Signer" };
            var data = Encoding.UTF8.GetBytes("accession ABC123");
            try
            {
                string publicKey;
                using (var rsa = new RSACryptoServiceProvider(signer))
                    publicKey = rsa.ToXmlString(false);
                var otherKey = Encryption.GetNewAsymmetricKeyPairAsXml(1024);
                var signed = json
                    ? CryptoHelper.GetSignatureProvider().SignBytes(data, null, signer.KeyContainerName)
                    : ((MemoryStream)SignedBytes.SignBytes(data, null, signer.KeyContainerName).ToStream()).ToArray();
                Func<byte[], string, bool> verify = (bytes, key) => json
                    ? CryptoHelper.GetSignatureProvider().ValidateSignature(bytes, out _, null, key)
                    : SignedBytes.Validate(new MemoryStream(bytes), out _, null, key);

                var tampered = Replace(signed, json ? Encoding.UTF8.GetBytes(Convert.ToBase64String(data)) : data, 4, (byte)'X');

                Assert.True(verify(signed, publicKey));
                Assert.False(verify(tampered, publicKey));
                Assert.False(verify(signed, otherKey));
                Assert.Throws<NotSupportedException>(() => verify(signed, null));
            }
            finally
            {
                using (var rsa = new RSACryptoServiceProvider(signer) { PersistKeyInCsp = false })
                    rsa.Clear();
            }
        }

        private static byte[] Replace(byte[] container, byte[] payload, int offset, byte value)
        {
            var copy = (byte[])container.Clone();
            var at = Enumerable.Range(0, copy.Length - payload.Length).First(i => copy.Skip(i).Take(payload.Length).SequenceEqual(payload));
            copy[at + offset] = value;
            return copy;
        }

        // Data encrypted for a certificate known only by its public part (SpecialEncryptionCertificateManager) cannot be
        // decrypted here: the manager refuses decryption and the store holds no matching private key.
        [Fact]
        public void DataForACertificateWithoutItsPrivateKeyHereIsRefused()
        {
            var elsewhere = new X509Certificate2(TestCertificates.Create("CN=Other Site 2026 Encryption Certificate, O=Meltavex Corporation", new RSACryptoServiceProvider(1024)));
            var manager = new SpecialEncryptionCertificateManager(elsewhere);

            var encrypted = CryptoHelper.Encrypt(Encoding.UTF8.GetBytes("report"), manager);

            Assert.Equal(new[] { elsewhere.Thumbprint }, Thumbprints(encrypted));
            Assert.Throws<NotSupportedException>(() => manager.GetDecryptionCertificate(elsewhere.Thumbprint));
            var refused = Assert.Throws<CryptographicException>(() => CryptoHelper.Decrypt(encrypted, (IEncryptionCertificateSource)new EncryptionCertificateManager()));
            Assert.Contains("No certificate is available", refused.Message);
        }

        // The site manager encrypts only while the recovery certificate is there, unless recovery is excluded; without this
        // year's site certificate it falls back to last year's.
        [Fact]
        public void SiteManagerNeedsTheRecoveryCertificateAndFallsBackToLastYear()
        {
            var lastYear = _certificates.Add(CertificateDistinguishedNameHelper.GetMySiteEncryptionCertSubjectName(DateTime.Now.AddYears(-1)), StoreName.My, StoreLocation.CurrentUser);
            var manager = new EncryptionCertificateManager();

            Assert.True(manager.HasEncryptionCertificates());
            Assert.False(manager.IsRecoveryCertificateAvailable());
            var refused = Assert.Throws<NotSupportedException>(() => CryptoHelper.Encrypt(new byte[] { 1, 2, 3 }, manager));
            Assert.Contains("recovery", refused.Message);

            manager.ExcludeRecoveryCertificate = true;
            Assert.Equal(new[] { lastYear.Thumbprint }, Thumbprints(CryptoHelper.Encrypt(new byte[] { 1, 2, 3 }, manager)));

            var recovery = _certificates.Add(Recovery, StoreName.TrustedPeople, StoreLocation.LocalMachine);
            Assert.Equal(new[] { lastYear.Thumbprint, recovery.Thumbprint }, new EncryptionCertificateManager().GetEncryptionCertificates().Select(c => c.Thumbprint));
        }

        // The file-based managers encrypt for the site certificate file plus the recovery certificate file and decrypt with
        // the .pfx; a recovery certificate is no encryption certificate, and without both files nothing is encrypted.
        [Fact]
        public void FileBasedManagersUseTheirCertificateFiles()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "meltavex-certificates-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var data = Encoding.UTF8.GetBytes("series 3");
                File.WriteAllBytes(Path.Combine(folder, "site.pfx"), TestCertificates.CreatePfx(Site));
                File.WriteAllBytes(Path.Combine(folder, "recovery.cer"), TestCertificates.Create(Recovery, new RSACryptoServiceProvider(1024)));
                File.WriteAllBytes(Path.Combine(folder, "signer.pfx"), TestCertificates.CreatePfx("CN=Signer, O=Meltavex Corporation"));
                var reader = new FileBasedEncryptionCertificateManager.OnDiskFileReader();
                var manager = new FileBasedEncryptionCertificateManager(reader, Path.Combine(folder, "site.pfx"), Path.Combine(folder, "recovery.cer"));

                var encrypted = CryptoHelper.Encrypt(data, manager);

                Assert.Equal(2, Thumbprints(encrypted).Length);
                Assert.Equal(data, CryptoHelper.Decrypt(encrypted, (IEncryptionCertificateSource)manager));
                var swapped = new FileBasedEncryptionCertificateManager(reader, Path.Combine(folder, "recovery.cer"), Path.Combine(folder, "none.cer"));
                Assert.False(swapped.HasEncryptionCertificates());
                Assert.Throws<NotSupportedException>(() => swapped.GetEncryptionCertificates());

                ISigningCertificateManager signer = new FileBasedSigningCertificateManager(reader, Path.Combine(folder, "signer.pfx"));
                var signed = CryptoHelper.GetSignatureProvider().SignBytes(data, signer);
                Assert.True(CryptoHelper.GetSignatureProvider().ValidateSignature(signed, out var verified, signer));
                Assert.Equal(data, verified);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // Among certificates of one subject the filter prefers the one valid now, ValidOn picks by date, and a filter with no
        // criteria or one that matches nothing finds nothing.
        [Fact]
        public void FilterPrefersTheCurrentCertificateAndMatchesNothingElse()
        {
            var subject = "CN=MeltavexTests Filter, O=Meltavex Corporation";
            var expired = _certificates.Add(subject, StoreName.My, StoreLocation.CurrentUser, DateTime.Now.AddYears(-2), DateTime.Now.AddYears(-1));
            var current = _certificates.Add(subject, StoreName.My, StoreLocation.CurrentUser);

            Assert.Equal(current.Thumbprint, CryptoHelper.FindLocalCertificate(new CertificateFilter { Subject = "MeltavexTests Filter" }).Thumbprint);
            Assert.Equal(expired.Thumbprint, CryptoHelper.FindLocalCertificate(new CertificateFilter(subject) { ValidOn = DateTime.Now.AddMonths(-18) }).Thumbprint);
            Assert.Equal(current.Thumbprint, CryptoHelper.FindLocalCertificate(new CertificateFilter { Thumbprint = current.Thumbprint.ToLowerInvariant() }).Thumbprint);
            Assert.Null(CryptoHelper.FindLocalCertificate(new CertificateFilter { Subject = "MeltavexTests Nothing" }));
            Assert.Null(CryptoHelper.FindLocalCertificate(new CertificateFilter(subject) { StoreName = StoreName.TrustedPeople }));
            Assert.Throws<NotSupportedException>(() => CryptoHelper.FindLocalCertificate(new CertificateFilter()));
        }

        // The LSA (SYSTEM) user's client certificate is named after the machine SID, which the host must supply.
        [Fact]
        public void SystemUserCertificateIsNamedAfterTheMachineSid()
        {
            var filter = CryptoHelper.NamedFilters.GetCurrentUserCertificateFilter();
            Assert.Equal("CN=S-1-5-21-1-2-3, OU=" + Meltavex.Common.Configuration.CompanySettings.SiteCode + ", O=Meltavex Corporation", filter.Subject);
            Assert.Equal(StoreLocation.CurrentUser, filter.StoreLocation);

            CertificateDistinguishedNameHelper.MachineSID = null;
            Assert.Equal("Missing MachineSID", Assert.Throws<Exception>(() => new SigningCertificateManager()).Message);
        }
    }
}
