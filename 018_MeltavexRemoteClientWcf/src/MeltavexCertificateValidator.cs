/*
 * Validates a server's X.509 certificate for WCF. A certificate whose chain builds under the
 * default policy passes at once. Otherwise it passes only if every chain status is one of three
 * tolerated flags, its subject contains CorporationName, and every chain element's issuer starts
 * with MeltavexRoot. Any other outcome throws SecurityTokenValidationException.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Remote.Client.Wcf
{
    internal class MeltavexCertificateValidator : X509CertificateValidator
    {
        private const string CorporationName = "O=Meltavex Corporation";
        private const string MeltavexRoot = "CN=Meltavex TELBEVEX";
        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new SecurityTokenValidationException("Certificate is null");
            }

            X509Chain chain = new X509Chain();
            // X509Chain.Build uses the default chain policy, which includes revocation checking. A
            // true result ends validation successfully.
            if (chain.Build(certificate))
            {
                return;
            }

            bool isMeltavexCert = certificate.Subject.Contains(MeltavexCertificateValidator.CorporationName);
            // Starts true so the loop can AND in each element's result. If ChainElements is empty,
            // it stays true.
            bool isMeltavexAuthority = true;
            X509ChainStatusFlags[] accetableChainStatus = new[] { X509ChainStatusFlags.PartialChain, X509ChainStatusFlags.RevocationStatusUnknown, X509ChainStatusFlags.OfflineRevocation };
            // All() over an empty ChainStatus array is true, so a chain with no status flags also
            // enters this branch.
            if (chain.ChainStatus.All(cs => accetableChainStatus.Contains(cs.Status)))
            {
                foreach (var cert in chain.ChainElements)
                {
                    isMeltavexAuthority &= cert.Certificate.Issuer.StartsWith(MeltavexCertificateValidator.MeltavexRoot);
                }

                if (isMeltavexCert && isMeltavexAuthority)
                {
                    return;
                }
            }

            // The exception's Data carries the combined ownership result and the first chain
            // status message for whoever catches it.
            throw new SecurityTokenValidationException("Certificate is invalid.")
            {
                Data =
                {
                    ["IsMeltavexCert"] = isMeltavexCert && isMeltavexAuthority,
                    ["Certificate Status"] = chain.ChainStatus.First().StatusInformation
                }
            };
        }
    }
}
