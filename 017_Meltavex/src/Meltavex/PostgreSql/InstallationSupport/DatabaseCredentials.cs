/*
 * Holds the service-user and PostgreSQL-user names and passwords, and stores them in the shared
 * "Database" settings with the passwords encrypted. Current loads them lazily, once. If a site
 * encryption certificate with a private key is found and an encrypted PostgreSQL password is
 * stored, it decrypts both passwords and builds an instance; otherwise, or on any failure, it
 * caches an empty instance. PersistCredentials is the reverse path and refuses to run when no
 * usable certificate is present.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.PostgreSql.InstallationSupport
{
    public class DatabaseCredentials : IDatabaseCredentials
    {
        /// <summary>
        /// Static settings shared by every instance; Current reads from it and PersistCredentials
        /// writes to it.
        /// </summary>
        private static Settings _Settings = new Settings("Database", Settings.RepresentativeAssembly.GetName().Version,
                                                         "User Information", null);

        private static IDatabaseCredentials _current = null;

        /// <summary>
        /// The value is cached after the first read, so settings saved later are not picked up
        /// until the setter assigns a new instance or null. Assigning null makes the next read load
        /// again.
        /// </summary>
        public static IDatabaseCredentials Current
        {
            get
            {
                if (_current == null)
                {
                    if (IsEncryptionSupported() && _Settings.Ubiquitous.Exists(PostgreSqlUserPasswordKeyName))
                    {
                        // Names default to empty when their keys are missing, which fails the
                        // check below and leads to the empty fallback.
                        var serviceUser = _Settings.Ubiquitous.GetString(ServiceUserKeyName, string.Empty);
                        var postgreSqlUser = _Settings.Ubiquitous.GetString(PostgreSqlUserKeyName, string.Empty);
                        try
                        {
                            IEncryptionCertificateManager cm = new EncryptionCertificateManager();
                            var provider = CryptoHelper.GetEncryptionProvider();
                            var serviceUserPassword = provider.DecryptString(
                                _Settings.Ubiquitous.GetString(ServiceUserPasswordKeyName, string.Empty), cm);
                            var postgreSqlUserPassword = provider.DecryptString(
                                _Settings.Ubiquitous.GetString(PostgreSqlUserPasswordKeyName, string.Empty), cm);

                            // The service-user password is not required here, so a stored set with
                            // only the PostgreSQL password yields credentials whose
                            // ServiceUserPassword may be empty.
                            if (!string.IsNullOrEmpty(serviceUser)
                                && !string.IsNullOrEmpty(postgreSqlUser)
                                && !string.IsNullOrEmpty(postgreSqlUserPassword))
                            {
                                _current = new DatabaseCredentials
                                               {
                                                   ServiceUserName = serviceUser,
                                                   ServiceUserPassword = serviceUserPassword,
                                                   PostgreSqlUserName = postgreSqlUser,
                                                   PostgreSqlPassword = postgreSqlUserPassword,
                                               };
                                return _current;
                            }
                        }
                        catch (Exception e)
                        {
                            // Decryption failures are logged and swallowed; control falls through
                            // to the empty fallback below.
                            Logging.Default.Error("Database service credentials exist but cannot be decrypted.", e);
                        }
                    }
                    // A plain instance with all four values null is cached, so later reads return
                    // it rather than retrying.
                    if (_current == null)
                        _current = new DatabaseCredentials();
                }
                return _current;
            }
            set
            {
                _current = value;
            }
        }
        private const string ServiceUserKeyName = "Service User";
        private const string ServiceUserPasswordKeyName = "Service User Password";
        private const string PostgreSqlUserKeyName = "PostgreSQL Service User";
        private const string PostgreSqlUserPasswordKeyName = "PostgreSQL Service Password";

        #region IDatabaseCredentials Members

        public string ServiceUserName { get; set; }

        public string ServiceUserPassword { get; set; }

        public string PostgreSqlUserName { get; set; }

        public string PostgreSqlPassword { get; set; }

        /// <summary>
        /// True only when a site encryption certificate with a private key is found; the
        /// certificate lookup runs again on each read.
        /// </summary>
        public bool PersistenceSupported
        {
            get
            {
                if (!IsEncryptionSupported())
                {
                    return false;
                }
                return true;
            }
        }

        private static bool IsEncryptionSupported()
        {
            var cert =
                CryptoHelper.FindLocalCertificate(CryptoHelper.NamedFilters.GetSiteEncryptionCertificateFilter());
            return (cert != null && cert.HasPrivateKey);
        }

        /// <summary>
        /// Requires PersistenceSupported and a non-empty PostgreSqlPassword. The service-user
        /// password is written only when non-empty, so an empty one leaves any earlier stored value
        /// in place.
        /// </summary>
        public void PersistCredentials()
        {
            if (!PersistenceSupported)
            {
                throw new NotSupportedException();
            }

            _Settings.Ubiquitous.SetString(ServiceUserKeyName, ServiceUserName);
            _Settings.Ubiquitous.SetString(PostgreSqlUserKeyName, PostgreSqlUserName);

            // Both names have already been written by this point, so they stay saved when this
            // check throws.
            if (String.IsNullOrEmpty(PostgreSqlPassword))
            {
                throw new InvalidOperationException(
                    "Unable to persist credentials as the PostgreSQL user password does not contain a valid value");
            }

            IEncryptionCertificateManager cm = new EncryptionCertificateManager();
            var provider = CryptoHelper.GetEncryptionProvider();
            var encryptedPassword = provider.EncryptString(PostgreSqlPassword, cm);
            Logging.Default.Verbose("Persisting PostgreSQL user password (Encrypted)");
            _Settings.Ubiquitous.SetString(PostgreSqlUserPasswordKeyName, encryptedPassword);
            if (!String.IsNullOrEmpty(ServiceUserPassword))
            {
                Logging.Default.Verbose("Persisting service user password (Encrypted)");
                encryptedPassword = provider.EncryptString(ServiceUserPassword, cm);
                _Settings.Ubiquitous.SetString(ServiceUserPasswordKeyName, encryptedPassword);
            }
        }

        #endregion
    }
}
