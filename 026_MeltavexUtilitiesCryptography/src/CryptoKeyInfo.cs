/*
 * Holds a thumbprint string and an encrypted key byte array as read-only data. Json.NET serializes
 * the private fields under the short names "i" and "k", and the JsonIgnore getters keep the values
 * from being written twice.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Meltavex.Utilities.Cryptography
{
    [Serializable]
    public class CryptoKeyInfo
    {
        [JsonProperty("i")]
        private readonly string _i;

        [JsonProperty("k")]
        private readonly byte[] _k;

        public CryptoKeyInfo(string certificateThumbprint, byte[] encryptedKey)
        {
            _i = certificateThumbprint;
            _k = encryptedKey;
        }

        [JsonIgnore]
        public string Thumbprint
        {
            get { return _i; }
        }

        [JsonIgnore]
        public byte[] EncryptedKey
        {
            get { return _k; }
        }
    }
}
