/*
 * Finds the certificate used for signing and the certificates used to verify signatures. The
 * signing certificate comes from a CertificateFilter lookup and falls back to a certificate given
 * at construction. Verification searches several stores before the instance's own certificates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public class SigningCertificateManager : ISigningCertificateManager
    {
        readonly X509Certificate2 _certificate;

        /// <summary>
        /// Replaced by the constructors that receive a non-null certificate or filter; a null
        /// argument keeps this default.
        /// </summary>
        readonly CertificateFilter _certificateFilter = CryptoHelper.NamedFilters.GetCurrentUserCertificateFilter();

        readonly List<X509Certificate2> _moreTrusted = new List<X509Certificate2>();

        public SigningCertificateManager()
        {
        }

        public SigningCertificateManager(X509Certificate2 certificate)
        {
            if (certificate == null) { return; }
            // The lookup filter sets only the thumbprint, so the stores are searched for that
            // certificate before the in-memory one is used.
            _certificateFilter = new CertificateFilter {Thumbprint = certificate.Thumbprint };            
            _certificate = certificate;
        }

        public SigningCertificateManager(CertificateFilter filter)
        {
            if (filter == null) { return; }
            _certificateFilter = filter;
        }

        public bool HasSigningCertificate()
        {
            // A certificate given to the constructor counts at once, without a store lookup.
            if (_certificate != null) { return true; }
            return GetSigningCertificate() != null;
        }

        public X509Certificate2 GetVerificationCertificate(CertificateFilter certificateFilter)
        {
            return CryptoHelper.FindLocalCertificate(certificateFilter);
        }

        public void AddInstanceTrustedCertificates(params X509Certificate2[] certificates)
        {
            _moreTrusted.AddRange(certificates);
        }

        public X509Certificate2 GetVerificationCertificate(string thumbprint)
        {
            X509Certificate2 foundCert;
            try
            {
                // The search order is machine TrustedPeople, user TrustedPeople, the constructor
                // certificate, the instance list, then user My. Errors from the first two lookups
                // are swallowed, while errors from the last one propagate.
                foundCert = CryptoHelper.FindLocalCertificate(new CertificateFilter {Thumbprint = thumbprint, StoreName = StoreName.TrustedPeople, StoreLocation = StoreLocation.LocalMachine });

                if (foundCert != null) { return foundCert; }
            }
            catch (Exception) { }

            try
            {
                foundCert = CryptoHelper.FindLocalCertificate(new CertificateFilter { Thumbprint = thumbprint, StoreName = StoreName.TrustedPeople, StoreLocation = StoreLocation.CurrentUser });

                if (foundCert != null) { return foundCert; }
            }
            catch (Exception) { }

            if (_certificate != null && _certificate.Thumbprint == thumbprint)
            {
                return _certificate;
            }

            if (_moreTrusted.Any(c => c.Thumbprint == thumbprint))
            {
                // Single throws when two listed certificates share this thumbprint, so duplicates
                // must not be added.
                return _moreTrusted.Single(c => c.Thumbprint == thumbprint);
            }

            return CryptoHelper.FindLocalCertificate(new CertificateFilter {Thumbprint = thumbprint, StoreName = StoreName.My, StoreLocation = StoreLocation.CurrentUser });
        }

        public X509Certificate2 GetSigningCertificate()
        {
            return CryptoHelper.FindLocalCertificate(_certificateFilter) ?? _certificate;
        }
    }
}
