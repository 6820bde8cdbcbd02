using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MonoX509 = Mono.Security.X509;

namespace Meltavex.Tests.Utilities
{
    /// <summary>
    /// Puts self-signed certificates (with their private keys) into Mono's X509 stores, the way an installer would on the
    /// Windows host, and takes them out again on Dispose. Mono keeps a stored certificate's private key in the key container
    /// named after the certificate's hash, so the key is persisted there.
    /// </summary>
    public sealed class TestCertificates : IDisposable
    {
        private readonly List<(X509Certificate2 Certificate, StoreName Name, StoreLocation Location, CspParameters Key)> _added =
            new List<(X509Certificate2, StoreName, StoreLocation, CspParameters)>();

        /// <summary>A self-signed certificate for the distinguished name and its key pair (DER form).</summary>
        public static byte[] Create(string distinguishedName, RSA rsa, DateTime? notBefore = null, DateTime? notAfter = null)
        {
            // Mono writes the RDNs in the order given and shows them reversed: give "O=…, CN=…" to get Subject "CN=…, O=…".
            var dn = string.Join(", ", Enumerable.Reverse(distinguishedName.Split(new[] { ", " }, StringSplitOptions.None)));
            var builder = new MonoX509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = dn,
                SubjectName = dn,
                NotBefore = notBefore ?? DateTime.Now.AddDays(-1),
                NotAfter = notAfter ?? DateTime.Now.AddDays(30),
                SubjectPublicKey = rsa,
                Hash = "SHA256",
            };
            return builder.Sign(rsa);
        }

        /// <summary>The certificate with its private key as a .pfx file (no password), as the FileBased managers read it.</summary>
        public static byte[] CreatePfx(string distinguishedName)
        {
            var rsa = new RSACryptoServiceProvider(1024);
            var pfx = new Mono.Security.X509.PKCS12 { Password = "" };
            pfx.AddCertificate(new MonoX509.X509Certificate(Create(distinguishedName, rsa)));
            pfx.AddPkcs8ShroudedKeyBag(rsa);
            return pfx.GetBytes();
        }

        public X509Certificate2 Add(string distinguishedName, StoreName name, StoreLocation location, DateTime? notBefore = null, DateTime? notAfter = null)
        {
            var rsa = new RSACryptoServiceProvider(1024);
            var raw = Create(distinguishedName, rsa, notBefore, notAfter);
            var key = new CspParameters
            {
                KeyContainerName = Mono.Security.Cryptography.CryptoConvert.ToHex(new MonoX509.X509Certificate(raw).Hash),
                Flags = location == StoreLocation.LocalMachine ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags,
            };
            using (var persisted = new RSACryptoServiceProvider(key))
            {
                persisted.ImportParameters(rsa.ExportParameters(true));
                persisted.PersistKeyInCsp = true;
            }
            var certificate = new X509Certificate2(raw);
            WithStore(name, location, store => store.Add(certificate));
            _added.Add((certificate, name, location, key));
            return certificate;
        }

        public void Dispose()
        {
            foreach (var (certificate, name, location, key) in _added)
            {
                WithStore(name, location, store => store.Remove(certificate));
                using (var rsa = new RSACryptoServiceProvider(key) { PersistKeyInCsp = false })
                    rsa.Clear();
            }
            _added.Clear();
        }

        private static void WithStore(StoreName name, StoreLocation location, Action<X509Store> action)
        {
            var store = new X509Store(name, location);
            store.Open(OpenFlags.ReadWrite);
            try { action(store); }
            finally { store.Close(); }
        }
    }
}
