/*
 * Accepts an X.509 certificate by returning normally, or rejects it by throwing
 * SecurityTokenValidationException. When no chain is supplied and a freshly built chain validates,
 * the certificate passes at once. Otherwise its subject must name the corporation, every chain
 * status must be partial-chain or revocation-unknown, and every chain element's issuer must start
 * with the root name.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Tokens;

namespace Meltavex.Remote.Client
{
    public static class MeltavexCertificateValidation
    {
        private const string CorporationName = "O=Meltavex Corporation";
        private const string MeltavexRoot = @"CN=Meltavex TELBEVEX";
        
        public static void ValidateCertificate(X509Certificate2 certificate, X509Chain chain)
        {
            if (certificate == null)
                throw new SecurityTokenValidationException("Certificate is null");

            bool fullyValidatedCertificate = false;
            // A chain passed in by the caller is never rebuilt, so it always goes through the
            // fallback checks below.
            if (chain == null)
            {
                // If we didn't get fully validated certificate, run this to validate thorough
                chain = new X509Chain();
                fullyValidatedCertificate = chain.Build(certificate);
            }

            if (fullyValidatedCertificate)
            {
                return;
            }

            bool isMeltavexCert = certificate.Subject.Contains(CorporationName);
            bool isCertificateIssuedByRoot = true;

            var acceptableChainStatus = new [] {
                    X509ChainStatusFlags.PartialChain,
                    X509ChainStatusFlags.RevocationStatusUnknown,
                    X509ChainStatusFlags.OfflineRevocation
            };
            // An empty ChainStatus makes All true, so a clean supplied chain still has to pass the
            // subject and issuer checks.
            if (isMeltavexCert && chain.ChainStatus.All(cs => acceptableChainStatus.Contains(cs.Status)))
            {
                var chainElements = chain.ChainElements.GetEnumerator();
                while (chainElements.MoveNext())
                {
                    var chainElement = chainElements.Current;
                    isCertificateIssuedByRoot &= chainElement.Certificate.Issuer.StartsWith(MeltavexRoot);
                }

                if (isMeltavexCert && isCertificateIssuedByRoot)
                    return;
            }

            // With no status entries, FirstOrDefault yields a default struct whose
            // StatusInformation is null, so the fallback text is reported instead.
            throw new SecurityTokenValidationException("Certificate is invalid.")
            {
                Data = {
                    ["IsMeltavexCert"] = isMeltavexCert && isCertificateIssuedByRoot,
                    ["Certificate Status"] = (chain.ChainStatus.FirstOrDefault().StatusInformation ?? "No X509 Chain provided."),
                }
            };
        }
    }
}
