/*
 * Wraps a byte payload with an RSA signature over its SHA-1 hash, the signer's thumbprint and a
 * version, and carries it as a BinaryFormatter stream. SignBytes signs with the certificate from
 * an ISigningCertificateManager, or with a named key container when no certificate comes back, and
 * ToStream serializes the result. Validate reads such a stream and checks the signature against a
 * certificate found by thumbprint or against a supplied public key, while ToSignedBytes reads
 * without checking. Both reads go through a binder that admits only the SignedBytes type name.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    [Serializable]
    public partial class SignedBytes
    {
        // this just makes it so we can version this.
        readonly short _version;
        readonly string _algId;
        readonly string _thumbprint;
        readonly byte[] _signature;
        /// <summary>
        /// True when a certificate signed the data and false when the named key container did;
        /// Validate picks its verification path from this flag.
        /// </summary>
        readonly bool _fromCert;
        /// <summary>
        /// Holds the caller's array itself, and Data returns that same array, so changing it after
        /// signing changes the payload ToStream writes without changing the signature.
        /// </summary>
        readonly byte[] _data;

        public string AlgorithmIdentifier
        {
            get { return _algId; }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public bool FromCertificate
        {
            get { return _fromCert; }
        }

        public byte[] Signature
        {
            get { return _signature; }
        }

        public string Thumbprint
        {
            get { return _thumbprint; }
        }

        public short Version
        {
            get { return _version; }
        }


        SignedBytes(byte[] data, ISigningCertificateManager certificateManager, string altKeyContainerName)
        {
            _fromCert = true;
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            X509Certificate2 cert = null;
            if (certificateManager != null)
            {
                // Errors from the manager are swallowed and treated as having no certificate, so
                // the key container path can take over.
                try
                {
                    cert = certificateManager.GetSigningCertificate();
                }
                catch (Exception) { }
            }

            if (cert == null)
            {
                if (string.IsNullOrWhiteSpace(altKeyContainerName))
                {
                    // With no certificate and no container name, signing fails with this exception
                    // even when a manager was passed.
                    throw new ArgumentNullException("certificateManager");
                }
                _fromCert = false;
            }
            

            using (var sha1Alg = new SHA1CryptoServiceProvider())
            {
                if (FromCertificate)
                {
                    using (var certKey = (RSACryptoServiceProvider)cert.PrivateKey)
                    {
                        _algId = certKey.SignatureAlgorithm;
                        _signature = certKey.SignData(data, sha1Alg);
                        _thumbprint = cert.Thumbprint;
                    }
                }
                else
                {
                    var csp = new CspParameters();
                    // RSACryptoServiceProvider opens the key container of this name and creates a
                    // new key in it if none exists.
                    csp.KeyContainerName = altKeyContainerName;

                    using (var certKey = new RSACryptoServiceProvider(csp))
                    {
                        _algId = certKey.SignatureAlgorithm;
                        _signature = certKey.SignData(data, sha1Alg);
                        var publicParameters = certKey.ExportParameters(false);
                        // No certificate exists on this path, so the thumbprint is computed from
                        // the exported public parameters instead.
                        _thumbprint = EncryptedBytes.ComputeThumbprintForKey(publicParameters);
                    }
                }

                _data = data;
                _version = 1;
            }
        }

        public static bool Validate(Stream stream, out byte[] data, ISigningCertificateManager certificateManager)
        {
            return Validate(stream, out data, certificateManager, null);
        }

        public static bool Validate(Stream stream, out byte[] data, ISigningCertificateManager certificateManager, string altPublicKey)
        {
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Binder = new SignedBytesBinder();

            // Rewinds to the start, so the stream must support seeking and the serialized object
            // must begin at offset zero.
            stream.Position = 0;

            var value = binaryFormatter.Deserialize(stream) as SignedBytes;

            if (value == null)
            {
                throw new NullReferenceException("Unable to de-serialize");
            }

            // A signature from a key container can only be checked against a public key supplied
            // by the caller.
            if (!value.FromCertificate &&string.IsNullOrWhiteSpace(altPublicKey))
            {                
                throw new NotSupportedException("Unable to verify signature because it was not signed with a certificate and no public key was provided.");
            }

            // The data is set before any check, so it holds the payload even when false is
            // returned; use it only after a true result.
            data = value.Data;
            bool isValid = false;

            if (value.FromCertificate)
            {
                // For a certificate signature altPublicKey is ignored, and an unknown thumbprint
                // yields false rather than an exception.
                var verificationCert = certificateManager.GetVerificationCertificate(value.Thumbprint);
                if (verificationCert == null)
                    return false;
                using (var certKey = (RSACryptoServiceProvider)verificationCert.PublicKey.Key)
                {
                    isValid = certKey.VerifyData(data, new SHA1CryptoServiceProvider(), value.Signature);
                }
            }
            else
            {
                using (var key = new RSACryptoServiceProvider())
                {
                    // altPublicKey is the RSA public key in the XML form that FromXmlString reads.
                    key.FromXmlString(altPublicKey);
                    isValid = key.VerifyData(data, new SHA1CryptoServiceProvider(), value.Signature);                    
                }
            }
            
            return isValid;
        }

        public static SignedBytes SignBytes(byte[] data, ISigningCertificateManager certificateManager)
        {
            return new SignedBytes(data, certificateManager, null);
        }

        public static SignedBytes SignBytes(byte[] data, ISigningCertificateManager certificateManager, string altKeyName)
        {
            return new SignedBytes(data, certificateManager, altKeyName);
        }

        public static SignedBytes ToSignedBytes(byte[] decryptedBytes)
        {
            using (var ms = new MemoryStream(decryptedBytes))
            {
                var bf = new BinaryFormatter();
                bf.Binder = new SignedBytesBinder();
                ms.Position = 0;
                return bf.Deserialize(ms) as SignedBytes;
            }
        }

        public Stream ToStream()
        {
            var bf = new BinaryFormatter();

            var ms = new MemoryStream();
            bf.Serialize(ms, this);
            ms.Position = 0;

            return ms;
        }

        sealed class SignedBytesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the type's full name is compared; the assembly name is ignored.
                if (typeName == typeof(SignedBytes).FullName)
                {
                    return typeof(SignedBytes);
                }
                throw new SerializationException("Unexpected type in signed data: " + typeName);
            }
        }
    }
}
