/*
 * Opens or creates an RSA key pair in a named CSP key container and returns its XML key text or
 * its container name. Each instance caches its CspParameters, while the numeric container suffix
 * is static and shared. After a failure in any instance, instances that build their parameters
 * afterwards use the next number.
 */
using System;
using System.Security.Cryptography;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Manages an RSA key pair kept in a named CSP container, "MeltavexAccountManager" followed by
    /// a numeric suffix.
    /// </summary>
    public class CryptoKeyManager
    {
        private static readonly string _CspParameterPrefix = "MeltavexAccountManager";
        private static int _cspParameterSuffix = 1;
        
        private CspParameters _cspParameters;

        private CspParameters GetCspParameters()
        {
            if (_cspParameters == null)
            {
                var containerName = string.Format("{0}{1}", _CspParameterPrefix, _cspParameterSuffix);
                _cspParameters = new CspParameters {KeyContainerName = containerName};
            }
            return _cspParameters;
        }

        private void FixCspParameters()
        {
            _cspParameterSuffix++;
            _cspParameters = null;
        }

        public string GetPublicKey()
        {
            return GetKey(false);
        }

        public string GetPrivateKey()
        {
            return GetKey(true);
        }

        public string GetValidCurrentKeyName()
        {
            // Called for its side effect: opening the container creates or checks the key, and a
            // failure moves to a new suffix, so the returned name is the one that just worked.
            GetKey(true); // verify that the key actually exists/is valid
            return GetCspParameters().KeyContainerName;
        }

        private string GetKey(bool privateKey)
        {
            do
            {
                try
                {
                    var cspParameters = GetCspParameters();
                    // Constructing RSACryptoServiceProvider with a container name loads the key
                    // persisted there, or creates and persists a new one of the recommended size.
                    using (var rsa = new RSACryptoServiceProvider(Encryption.GetRecommendedAsymmetricKeySize(), cspParameters))
                    {
                        return rsa.ToXmlString(privateKey);
                    }
                }
                catch (Exception e) 
                {
                    e.Data[@"Suffix"] = _cspParameterSuffix.ToString();
                    // Any failure advances the suffix and clears the cache, so the next attempt
                    // uses a new container: failing at suffix 1 retries with
                    // "MeltavexAccountManager2". Starting from suffix 1, up to 1000 attempts are
                    // made before throwing.
                    FixCspParameters();
                }
            } while (_cspParameterSuffix <= 1000);
            
            throw new Exception(
                "There are more than 1000 versions of the account manager key pair. " +
                "Old versions will need to be cleaned up before we can continue.");
        }

    }
}
