/*
 * Builds X.500 subject-name strings for site encryption, data recovery, server and client
 * certificates, each ending in the same fixed organization (O) value. The "My" methods gather
 * local context, such as the site code from CompanySettings, the current year, the machine name or
 * the current user, and pass it to the matching builder that takes explicit arguments. For client
 * certificates, GetCurrentUserName decides whether the machine is in a domain. That decision
 * chooses between a name that carries the site code as OU and one that does not.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;

using Meltavex.Common.Configuration;

namespace Meltavex.Utilities.Cryptography {
    public static class CertificateDistinguishedNameHelper {
        public static string GetMyCurrentSiteEncryptionCertSubjectName() {
            // DateTime.Now.Year reads the local clock, so the returned name changes when a new
            // calendar year begins.
            return GetSiteEncryptionCertSubjectName(CompanySettings.SiteCode, DateTime.Now.Year);
        }

        /// <summary>
        /// Example: site "X1" and year 2020 give "CN=X1 2020 Encryption Certificate, O=Meltavex
        /// Corporation".
        /// </summary>
        public static string GetSiteEncryptionCertSubjectName(string siteCode, int year) {
            var commonName = String.Format("{0} {1} Encryption Certificate", siteCode, year);
            return String.Format("CN={0}, O={1}", commonName, "Meltavex Corporation");
        }

        public static string GetRecoveryCertSubjectName() {
            return String.Format("CN=Meltavex Data Recovery Certificate, O={0}", "Meltavex Corporation");
        }

        public static string GetMyServerCertificateSubjectName() {
            return GetServerCertificateSubjectName(CompanySettings.SiteCode, new string[] { Environment.MachineName });
        }

        public static string GetServerCertificateSubjectName(string siteCode, string[] dnsName) {
            // Only the first DNS name becomes the CN. An empty array makes First() throw
            // InvalidOperationException.
            return String.Format("CN={0}, OU={1}, O={2}", dnsName.First(), siteCode, "Meltavex Corporation");
        }

        public static string GetMyClientCertificateSubjectName() {
            var isInDomain = false;
            var userName = GetCurrentUserName(out isInDomain);
            if (isInDomain) {
                return GetClientCertificateSubjectNameDomain(userName);
            }
            return GetClientCertificateSubjectNameNonDomain(CompanySettings.SiteCode, userName);
        }

        public static string GetClientCertificateSubjectNameNonDomain(string siteCode, string userName) {
            return String.Format("CN={0}, OU={1}, O={2}", userName, siteCode, "Meltavex Corporation");
        }

        public static string GetClientCertificateSubjectNameDomain(string userName) {
            return String.Format("CN={0}, O={1}", userName, "Meltavex Corporation");
        }

        private static string GetCurrentUserName(out bool isInDomain) {
            string currentUser = null;

            // GetComputerDomain's return value is discarded because only whether it throws
            // matters. Any exception, not just the no-domain case, lands in the catch and reports
            // isInDomain as false.
            try{
                //this will fail if not attached to a domain
                Domain.GetComputerDomain();
                currentUser = String.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName);
                isInDomain = true;

            } catch(Exception) {
                var identity = WindowsIdentity.GetCurrent();

                currentUser = identity != null ? identity.Name : String.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName);

                isInDomain = false;
            }

            return currentUser;
        }
    }
}
