using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Signing Certificate Manager
    /// </summary>
    public class SigningCertificateManager : ISigningCertificateManager
    {
        /// <summary>
        /// Certificate filter
        /// </summary>
        private readonly CertificateFilter _certificateFilter = CryptoHelper.NamedFilters.GetCurrentUserCertificateFilter();

        /// <summary>
        /// Signing certificate
        /// </summary>
        private readonly X509Certificate2 _signingCertificate = default;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SigningCertificateManager()
        {
            // no logic required for default constructor
        }

        /// <summary>
        /// Constructor with signing certificate
        /// </summary>
        /// <param name="certificate">X509 Certificate for signing</param>
        public SigningCertificateManager(X509Certificate2 certificate)
        {
            // A null certificate keeps the default current-user filter and leaves no instance
            // certificate.
            if (certificate == null)
            {
                return;
            }

            // Signing lookups then search the stores by this thumbprint, falling back to the
            // instance certificate when no store copy is found.
            _certificateFilter = new CertificateFilter { Thumbprint = certificate.Thumbprint };
            _signingCertificate = certificate;
        }

        /// <summary>
        /// Constructor with certificate filter
        /// </summary>
        /// <param name="filter">Certificate filter that is used to load the certificate to use for signing</param>
        public SigningCertificateManager(CertificateFilter filter)
        {
            // A null filter keeps the default current-user filter.
            if (filter == null)
            {
                return;
            }

            _certificateFilter = filter;
        }

        /// <summary>
        /// Check if the signing certificate is available
        /// </summary>
        /// <returns>True if signing certificate is available, otherwise false</returns>
        public bool HasSigningCertificate()
        {
            // An instance certificate counts as available without searching any store.
            if (_signingCertificate != null)
            {
                return true;
            }

            return GetSigningCertificate() != null;
        }

        /// <summary>
        /// Get Certificate based on the certificate filter passed in as a parameter - used for Validation
        /// </summary>
        /// <param name="certificateFilter">Certificate filter that defines the characteristics of the certificate to fetch</param>
        /// <returns>X509 Certificate object - null if not found</returns>
        public X509Certificate2 GetVerificationCertificate(CertificateFilter certificateFilter)
        {
            // Searches by the filter alone. Instance and temporary certificates are not considered
            // here.
            return CryptoHelper.FindLocalCertificate(certificateFilter);
        }

        /// <summary>
        /// Get Certificate based on Thumbprint passed in as a parameter - used for Validation
        /// Priority:
        ///   Local Machine - Trusted People
        ///   Current User - Trusted People
        ///   Instance Signing Certificate
        ///   Temp Trusted Certificates
        ///   Current User - Personal
        /// </summary>
        /// <param name="thumbprint">Thumbprint string to search for in the trusted certificate stores on this machine</param>
        /// <returns>X509 Certificate object - null if not found</returns>
        public X509Certificate2 GetVerificationCertificate(string thumbprint)
        {
            // Order matters: a store copy with the same thumbprint wins over the instance and
            // temporary certificates.
            X509Certificate2 ret;

            // Check Local Machine Certificate "Trusted People"
            try
            {
                // Failures in either Trusted People lookup fall through to the next source.
                ret = CryptoHelper.FindLocalCertificate(new CertificateFilter
                {
                    Thumbprint = thumbprint,
                    StoreName = StoreName.TrustedPeople,
                    StoreLocation = StoreLocation.LocalMachine
                });

                if (ret != null)
                {
                    return ret;
                }
            }
            catch (Exception)
            {
                // an exception in this case may just mean that we don't have permission to look in this store
            }

            // Check Current User Certificate "Trusted People"
            try
            {
                ret = CryptoHelper.FindLocalCertificate(new CertificateFilter
                {
                    Thumbprint = thumbprint,
                    StoreName = StoreName.TrustedPeople,
                    StoreLocation = StoreLocation.CurrentUser
                });

                if (ret != null)
                {
                    return ret;
                }
            }
            catch (Exception)
            {
                // an exception in this case may just mean that we don't have permission to look in this store
            }

            // Check against Instance Signing Certificate
            if ((_signingCertificate != null) && (_signingCertificate.Thumbprint == thumbprint))
            {
                // The thumbprint comparison is ordinal and case-sensitive, so it must match the
                // Thumbprint format of the certificate (uppercase hex).
                return _signingCertificate;
            }

            // Check Temp Certificates
            if (_tempTrustedCertificates.Any(c => c.Thumbprint == thumbprint))
            {
                // The same certificate may have been added more than once (SecureProxy adds its
                // recipients on each call).
                return _tempTrustedCertificates.First(c => c.Thumbprint == thumbprint);
            }

            // Unlike the Trusted People lookups, exceptions from this last search reach the
            // caller.
            return CryptoHelper.FindLocalCertificate(new CertificateFilter
            {
                Thumbprint = thumbprint,
                StoreName = StoreName.My,
                StoreLocation = StoreLocation.CurrentUser
            });
        }

        /// <summary>
        /// Get the signing certificate
        /// Priority:
        ///   Current User - Personal
        ///   Instance Signing Certificate
        /// </summary>
        /// <returns>The X509 Certificate to use for signing - null if one not found</returns>
        public X509Certificate2 GetSigningCertificate()
        {
            // Searched on every call; nothing is cached.
            return CryptoHelper.FindLocalCertificate(_certificateFilter) ?? _signingCertificate;
        }

        /// <summary>
        /// Trusted Certificates
        /// </summary>
        private readonly List<X509Certificate2> _tempTrustedCertificates = new List<X509Certificate2>();

        /// <summary>
        /// Add temporary trusted certificates while this instance is alive
        /// </summary>
        /// <param name="certificates">Array of certificates to add</param>
        public void AddInstanceTrustedCertificates(params X509Certificate2[] certificates)
        {
            // Duplicates are kept and nothing is removed while the instance lives. Elements must
            // be non-null because the lookups read each Thumbprint.
            _tempTrustedCertificates.AddRange(certificates);
        }
    }
}
