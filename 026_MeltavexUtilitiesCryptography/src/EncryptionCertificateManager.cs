/*
 * Picks X509 certificates for encrypting data and finds the certificate needed to decrypt it.
 * Encryption certificates come from the local store through a list of filters, which holds either
 * the default site encryption filter or the one filter passed to the constructor. When a
 * current-user filter for today's site subject name finds nothing, an older dated certificate is
 * tried instead. A recovery certificate is appended once at least one encryption certificate is
 * found, unless ExcludeRecoveryCertificate is set. Decryption searches the current user's personal
 * store for the thumbprint and then asks the shared static RemoteSource, if one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public class EncryptionCertificateManager : IEncryptionCertificateManager, IEncryptionCertificateSource
    {
        private readonly List<CertificateFilter> _certificateFilters = new List<CertificateFilter>();
        private static readonly CertificateFilter _DefaultRecoveryCertificateFilter = CryptoHelper.NamedFilters.GetRecoveryCertificateFilter();
        /// <summary>
        /// Each instance starts with the shared recovery filter, which is built once per process in
        /// the static field above.
        /// </summary>
        private readonly CertificateFilter _recoveryCertificateFilter = _DefaultRecoveryCertificateFilter;
        private static readonly CertificateFilter _DefaultEncryptionCertificateFilter = CryptoHelper.NamedFilters.GetSiteEncryptionCertificateFilter();

        /// <summary>
        /// Static, so one fallback source is shared by every instance; GetDecryptionCertificate
        /// asks it only after the local store lookup returns null.
        /// </summary>
        public static IEncryptionCertificateSource RemoteSource { get; set; }

        public EncryptionCertificateManager()
        {
            // The parameterless constructor searches with the default site encryption filter only.
            _certificateFilters.Add(_DefaultEncryptionCertificateFilter);
        }

        private bool _cachedCertificateHasBeenUsed;
        private readonly X509Certificate2 _certificate;

        [Obsolete("Due to severe limitations X509Certificates are not supported for construction. Use a filter or for very limited cases see the SpecialEncryptionCertificateManager", true)]
        public EncryptionCertificateManager(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        /// <summary>
        /// Uses only the given filter; the default site encryption filter is not added alongside
        /// it.
        /// </summary>
        public EncryptionCertificateManager(CertificateFilter filter)
        {
            this._certificateFilters.Add(filter);
        }

        public X509Certificate2 GetDecryptionCertificate(string thumbprint)
        {
            if (_certificate != null)
            {
                if (_certificate.Thumbprint == thumbprint)
                {
                    _cachedCertificateHasBeenUsed = true;
                    return _certificate;
                }
            }

            // The lookup is limited to the current user's personal (My) store, whatever stores the
            // encryption filters name.
            var filter = new CertificateFilter { Thumbprint = thumbprint, StoreLocation = StoreLocation.CurrentUser, StoreName = StoreName.My };

            var retval = CryptoHelper.FindLocalCertificate(filter);
            if (retval != null)
                return retval;

            var remoteSource = RemoteSource;
            // Returns null when no remote source is set.
            return remoteSource?.GetDecryptionCertificate(thumbprint);
        }

        public X509Certificate2[] GetEncryptionCertificates()
        {
            if (_certificate != null)
                return new[] { _certificate };

            var certificates = new List<X509Certificate2>();

            certificates.AddRange(GetNonRecoveryEncryptionCertificates());

            // The recovery certificate is added only when at least one encryption certificate was
            // found, so an empty result stays empty; a null recovery lookup is removed by the
            // Where below.
            if (IncludeRecoveryCertificate && certificates.Any())
                certificates.Add(GetRecoveryCertificate());

            return certificates.Where(c => c != null).ToArray();
        }

        private X509Certificate2[] GetNonRecoveryEncryptionCertificates()
        {
            if (_certificate != null)
                return new[] { _certificate };

            var certificates = new List<X509Certificate2>();

            bool did_we_add_cert_store_filter = false;

            foreach (var filter in _certificateFilters)
            {
                // Only a current-user My filter whose subject name equals today's expected site
                // name arms the fallback below; any other filter is just looked up.
                if (filter.StoreName == StoreName.My && filter.StoreLocation == StoreLocation.CurrentUser)
                {
                    // Recomputed from the current time for each filter, so the expected name
                    // depends on the day of the call.
                    var expectedMySiteSubjectName = CertificateDistinguishedNameHelper.GetMySiteEncryptionCertSubjectName(DateTime.Now);

                    if (filter.DistinguishedName == expectedMySiteSubjectName)
                        did_we_add_cert_store_filter = true;
                }

                var cert = CryptoHelper.FindLocalCertificate(filter);
                if (cert != null)
                    certificates.Add(cert);
            }

            if (did_we_add_cert_store_filter && !certificates.Any())
            {
                //No valid certificate was found for today. Fall back to the certificate of an earlier date.
                var date = DateTime.Now;
                // With RapidExpirationMode the fallback date is seven days before now; otherwise
                // it is day 1 of month 6 of the previous year, so a call made at any point in year
                // Y looks for the certificate named for that day in Y-1.
                if (CertificateDistinguishedNameHelper.RapidExpirationMode)
                {
                    date -= TimeSpan.FromDays(7);
                }
                else
                {
                    date = new DateTime(DateTime.Now.Year - 1, 6, 1);
                }
                // Built from the configured site code rather than from the filter that armed the
                // fallback.
                var filter = CryptoHelper.NamedFilters.GetSiteEncryptionCertificateFilter(Meltavex.Common.Configuration.CompanySettings.SiteCode, date);
                var cert = CryptoHelper.FindLocalCertificate(filter);
                if (cert != null)
                    certificates.Add(cert);
            }

            return certificates.Where(c => c != null).ToArray();
        }

        private X509Certificate2 GetRecoveryCertificate()
        {
            return CryptoHelper.FindLocalCertificate(_recoveryCertificateFilter);
        }

        public bool ExcludeRecoveryCertificate { get; set; }

        /// <summary>
        /// Just the inverse of ExcludeRecoveryCertificate; set that property to change it.
        /// </summary>
        public bool IncludeRecoveryCertificate => !ExcludeRecoveryCertificate;

        public bool IsRecoveryCertificateAvailable()
        {
            if (ExcludeRecoveryCertificate)
                return false;

            if (GetRecoveryCertificate() != null)
                return true;

            return false;
        }

        public bool HasEncryptionCertificates()
        {
            if (_certificate != null)
                return true;

            // Ignores the recovery certificate but runs the same store lookups and dated fallback
            // as GetEncryptionCertificates.
            return GetNonRecoveryEncryptionCertificates().Any(c => c != null);
        }
    }
}
