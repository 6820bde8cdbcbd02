/*
 * Supplies encryption certificates found in local certificate stores through CertificateFilter
 * lookups, plus an optional recovery certificate, and finds decryption certificates by thumbprint.
 * The constructors fix the list of site filters. Each query calls
 * CryptoHelper.FindLocalCertificate again, so results follow the current store contents and
 * nothing is cached. Certificates that are not found are dropped from returned arrays, and
 * ExcludeRecoveryCertificate decides whether the recovery certificate is included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public class EncryptionCertificateManager : IEncryptionCertificateManager
    {
        static readonly CertificateFilter _recoveryFilter = CryptoHelper.NamedFilters.GetRecoveryCertificateFilter();

        static readonly CertificateFilter _filter = CryptoHelper.NamedFilters.GetSiteEncryptionCertificateFilter();

        readonly List<CertificateFilter> _filters = new List<CertificateFilter>();

        /// <summary>
        /// Assigned only by the constructor marked obsolete as an error; with the other
        /// constructors it stays null and every method goes to the stores.
        /// </summary>
        readonly X509Certificate2 _specialCertificate;
        bool _usedMemoryCertificate;
        bool _excludeRecoveryCertificate;

        public EncryptionCertificateManager()
        {
            _filters.Add(_filter);
        }

        [Obsolete("Due to severe limitations X509Certificates are not supported for construction. Use a filter or for very limited cases see the SpecialEncryptionCertificateManager", true)]
        public EncryptionCertificateManager(X509Certificate2 certificate)
        {
            _specialCertificate = certificate;
        }

        /// <summary>
        /// Uses only the given filter, in place of the named site encryption filter that the
        /// default constructor adds.
        /// </summary>
        public EncryptionCertificateManager(CertificateFilter filter)
        {
            _filters.Add(filter);
        }

        /// <summary>
        /// Looks only in the current user's personal store by thumbprint; the site and recovery
        /// filters play no part here.
        /// </summary>
        public X509Certificate2 GetDecryptionCertificate(string thumbprint)
        {
            if (_specialCertificate != null && _specialCertificate.Thumbprint == thumbprint)
            {
                _usedMemoryCertificate = true;
                return _specialCertificate;
            }
            return
                CryptoHelper.FindLocalCertificate(new CertificateFilter
                {
                    Thumbprint = thumbprint,
                    StoreLocation = StoreLocation.CurrentUser,
                    StoreName = StoreName.My
                });
        }

        public X509Certificate2[] GetEncryptionCertificates()
        {
            if (_specialCertificate != null)
            {
                return new[] {_specialCertificate};
            }
            
            var certs = new List<X509Certificate2>();

            // Site certificates come first and the recovery certificate last. A missing recovery
            // certificate is added as null and removed by the Where below.
            certs.AddRange(GetSiteEncryptionCertificates());
            if (!ExcludeRecoveryCertificate)
            {
                certs.Add(GetRecoveryCertificate());
            }

            return certs.Where(c => c != null).ToArray();
        }

        X509Certificate2[] GetSiteEncryptionCertificates()
        {
            if (_specialCertificate != null)
            {
                return new[] { _specialCertificate };
            }

            var retCerts = new List<X509Certificate2>();

            foreach (var f in _filters)
            {
                X509Certificate2 cert = CryptoHelper.FindLocalCertificate(f);
                retCerts.Add(cert);
            }

            return retCerts.Where(c => c != null).ToArray();
        }

        X509Certificate2 GetRecoveryCertificate()
        {
            return CryptoHelper.FindLocalCertificate(_recoveryFilter);
        }

        /// <summary>
        /// Returns false when excluded, even if the recovery certificate exists in the store.
        /// </summary>
        public bool IsRecoveryCertificateAvailable()
        {
            if (ExcludeRecoveryCertificate) { return false; }
            if (GetRecoveryCertificate() != null) { return true; }
            return false;
        }

        public bool HasEncryptionCertificates()
        {
            if (_specialCertificate != null) { return true; }
            return GetSiteEncryptionCertificates().Any(c => c != null);
        }

        public bool ExcludeRecoveryCertificate
        {
            get { return _excludeRecoveryCertificate; }
            set { _excludeRecoveryCertificate = value; }
        }
    }
}
