/*
 * Finds X.509 certificates in local certificate stores, builds named search filters, generates
 * random human-readable keys, and wraps an AES encryption provider and a signature provider.
 * NamedFilters produces CertificateFilter values that FindLocalCertificate uses to narrow a store,
 * and IsPkiReady and FindLocalCertificateIgnoringDomain are built on that search. SignAndEncrypt
 * signs first and then encrypts, and DecryptAndVerifySignature undoes this in the opposite order;
 * both take a key container name from a new CryptoKeyManager. The only shared state is the default
 * encryption certificate manager and the cached PKI-ready flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Meltavex.Common.Configuration;
using StoreName = System.Security.Cryptography.X509Certificates.StoreName;

namespace Meltavex.Utilities.Cryptography
{
    public static partial class CryptoHelper
    {
        /// <summary>
        /// One instance shared by every Decrypt and Encrypt overload called without an explicit
        /// certificate source or manager.
        /// </summary>
        private static IEncryptionCertificateManager _DefaultEncryptionCertificateManager = new EncryptionCertificateManager();

        /// <summary>
        /// Reports whether the current user's certificate can be found. Only a positive result is
        /// cached in _PkiReady, so while it is false each call searches the store again, and once
        /// it is true it is never rechecked.
        /// </summary>
        public static bool IsPkiReady()
        {
            if (!_PkiReady) // check to make sure we're not still not ready before trying again
            {
                // Any exception from building the filter or searching the store is swallowed and
                // leaves the flag false, so a failing lookup reads as not ready rather than as an
                // error.
                try
                {
                    var filter = NamedFilters.GetCurrentUserCertificateFilter();
                    var certificate = FindLocalCertificate(filter);
                    _PkiReady = certificate != null;
                }
                catch (Exception)
                {
                }
            }
            return _PkiReady;
        }

        /// <summary>
        /// Provides inherit support to the "CN={0}; O=Meltavex" subjects when using samples provided with CryptoHelper.
        /// Should not be used if overriding IncludeDomainInIdentity on the CertificateSubjectConstructionPatterns enum
        /// is valid for your application. In general, we highly discourage the use of samples provided by Meltavex Corp
        /// and recommend that they are only used as a reference/starting point when integrating with Meltavex tools.
        /// </summary>
        public static X509Certificate2 FindLocalCertificateIgnoringDomain(CertificateFilter filter)
        {
            var theCertificate = FindLocalCertificate(filter);
            
            // .NET Core samples used "CN={0}; O=Meltavex", but since they will not be used in production PACS, they should be ignored
            if (theCertificate == null)
            {
                // When the first search finds nothing, the caller's filter object is changed in
                // place. The distinguished name is cleared so that FindLocalCertificate uses its
                // subject branch, and the subject is rebuilt first assuming a domain, then
                // assuming none.
                filter.DistinguishedName = null;
                filter.Subject = CertificateDistinguishedNameHelper.GetMyClientCertificateSubjectName(CertificateSubjectConstructionPatterns.AssumeDomain);
                theCertificate = FindLocalCertificate(filter);
                if (theCertificate == null)
                {
                    filter.Subject = CertificateDistinguishedNameHelper.GetMyClientCertificateSubjectName(CertificateSubjectConstructionPatterns.AssumeNoDomain);
                    theCertificate = FindLocalCertificate(filter);
                }
            }

            return theCertificate;
        }

        /// <summary>
        /// Finds a local certificate using X509FindType depending on what information has been provided:
        /// Certificate is FOUND if certificate contains the provided serial number, thumbprint, and subject (provided none are null)
        /// </summary>
        /// <param name="filter">
        /// The serial number (<see cref="SerialNumberToString"/>), thumbprint, subject or distinguished name,
        /// store name and store location to search with
        /// </param>
        /// <returns>The first certificate that contains all of the provided attributes</returns>
        public static X509Certificate2 FindLocalCertificate(CertificateFilter filter)
        {
            // Set by every criterion below, this records whether any search criterion was
            // supplied. It stays false only when serial number, thumbprint, distinguished name and
            // subject are all absent or blank.
            var useThumbprintSearch = false;
            
            var store = new X509Store(filter.StoreName, filter.StoreLocation);
            // Opened read-only; the finally block closes it on every path, including the exception
            // thrown when no criterion is given.
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var certCollection = store.Certificates;
                // Criteria narrow the same collection in turn, so a certificate must match every
                // one that is given. The serial number is formatted by SerialNumberToString into
                // spaced hex pairs before searching.
                if (filter.SerialNumber != null)
                {
                    useThumbprintSearch = true;
                    certCollection = certCollection
                        .Find(X509FindType.FindBySerialNumber, SerialNumberToString((int)filter.SerialNumber), false);
                }
                // The thumbprint is matched by hand, comparing whole strings case-insensitively,
                // so upper- and lower-case hex forms of the same thumbprint both match.
                if (!string.IsNullOrWhiteSpace(filter.Thumbprint))
                {
                    useThumbprintSearch = true;
                    var validCertCollection = new X509Certificate2Collection();
                    var enumerator = certCollection.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var currentCert = enumerator.Current;
                        if (currentCert.Thumbprint != null && currentCert.Thumbprint.Equals(filter.Thumbprint, StringComparison.InvariantCultureIgnoreCase))
                        {
                            validCertCollection.Add(currentCert);
                        }
                    }
                    certCollection = validCertCollection; 
                }

                // A distinguished name takes precedence: when it is set, Subject is not used at
                // all. FindBySubjectDistinguishedName needs the whole name to match, while
                // FindBySubjectName below accepts any subject containing the given text.
                if (!String.IsNullOrWhiteSpace(filter.DistinguishedName))
                {
                    useThumbprintSearch = true;
                    certCollection = certCollection
                        .Find(X509FindType.FindBySubjectDistinguishedName, filter.DistinguishedName, false);
                }
                else if (!String.IsNullOrWhiteSpace(filter.Subject))
                {
                    useThumbprintSearch = true;
                    var subjectCollection = certCollection.Find(X509FindType.FindBySubjectName, filter.Subject, false);
                    if (subjectCollection.Count > 0)
                    {
                        certCollection = subjectCollection;
                    }
                    else
                    {
                        // If the substring search finds nothing and the subject looks like a full
                        // "CN=... O=Meltavex" name, it is retried as an exact distinguished-name
                        // match.
                        certCollection = (String.IsNullOrWhiteSpace(filter.DistinguishedName) && filter.Subject.Contains("CN=") && filter.Subject.Contains("O=Meltavex")) 
                            ? certCollection.Find(X509FindType.FindBySubjectDistinguishedName, filter.Subject, false) 
                            : subjectCollection;
                    }
                }

                // Checked after filtering, so a search with no criteria never returns the whole
                // store.
                if (!useThumbprintSearch) // no query information was provided =(
                    throw new NotSupportedException(@"At least one filter criteria is required.");

                // With ValidOn set, the result is the first certificate in store order whose
                // validity window strictly contains that moment, with no chain verification and no
                // private-key preference; null if none qualifies.
                if (filter.ValidOn != null)
                {
                    var enumerator = certCollection.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var certificate = enumerator.Current;
                        if (certificate.NotBefore < filter.ValidOn && certificate.NotAfter > filter.ValidOn)
                        {
                            return certificate;
                        }
                    }

                    return null;
                }
                if (certCollection.Count < 1)
                {
                    return null;
                }
                // A single match is returned as is, without checking its dates or chain.
                if (certCollection.Count == 1)
                {
                    return certCollection[0];
                }
                // With several matches, certificates are split into those that pass Verify() and
                // are in date now, and all the rest. The tiers below then fall back step by step,
                // each preferring certificates that have a private key.
                var valid = new List<X509Certificate2>();
                var invalid = new List<X509Certificate2>();
                var enumerator2 = certCollection.GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    var certificate2 = enumerator2.Current;
                    if (certificate2.Verify() && certificate2.NotBefore < DateTime.Now && certificate2.NotAfter > DateTime.Now)
                    {
                        valid.Add(certificate2);
                    }
                    else
                    {
                        invalid.Add(certificate2);
                    }
                }

                // Among valid certificates the newest NotBefore wins; for example, of two usable
                // certificates issued a year apart, the later one is returned.
                if (valid.Any())
                {
                    return valid
                        .OrderByDescending(c => c.HasPrivateKey)
                        .ThenByDescending(c => c.NotBefore)
                        .First();
                }
                
                // all certificates were invalid, check if some are reusable, e.g. certificate will be valid in the future or has not been flagged as invalid
                valid.AddRange(invalid.Where(x509Certificate2 => x509Certificate2.Verify()));
                // This tier holds certificates that verify but are out of date. Sorting by
                // descending absolute distance of NotBefore from now picks the one furthest away
                // in either direction: NotBefore 10 days ahead versus 100 days ago gives the
                // 100-day one.
                if (valid.Any())
                {
                    return valid
                        .OrderByDescending(c => c.HasPrivateKey)
                        .ThenByDescending(c => Math.Abs((c.NotBefore - DateTime.Now).TotalDays))
                        .First();
                }

                // all certificates were either past due or were invalid, check & report past ones that are still valid
                valid.AddRange(invalid.Where(cert => cert.NotBefore < DateTime.Now && cert.NotAfter > DateTime.Now));
                // valid is empty here, so this tier holds only certificates that are in date but
                // failed Verify(). The final fallback draws from invalid, which has at least two
                // entries at that point because zero or one match returned earlier, so
                // FirstOrDefault yields a certificate there.
                if (valid.Any())
                {
                    return valid
                        .OrderByDescending(c => c.HasPrivateKey)
                        .ThenByDescending(c => c.NotBefore)
                        .First();
                }

                // all certificates were invalid and expired; catering to old query form, let's prefer the most recently issued and expired version
                return invalid
                    .OrderByDescending(c => c.HasPrivateKey)
                    .ThenByDescending(c => c.NotBefore)
                    .FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Each method builds a new CertificateFilter. FindLocalCertificate reads its store,
        /// location, serial, thumbprint, name and ValidOn fields, but not CertificatePurpose or
        /// CertificateFormat.
        /// </summary>
        public static class NamedFilters
        {
            public static CertificateFilter GetTelbevexEncryptionCertificateFilter()
            {
                 return GetTelbevexEncryptionCertificateFilter(DateTime.Now);
            }

            public static CertificateFilter GetTelbevexEncryptionCertificateFilter(DateTime forDate)
            {
                // The subject embeds only the year of forDate, and as a Subject it is matched as a
                // substring of certificate subjects.
                var subject = String.Format("TELBEVEX {0} Encryption Certificate", forDate.Year);
                return new CertificateFilter
                {
                    Subject = subject,
                    StoreName = StoreName.TrustedPeople,
                    StoreLocation = StoreLocation.LocalMachine,
                    CertificatePurpose = CertificatePurpose.Encryption,
                    CertificateFormat = CertificateFormat.Pem,
                };
            }

            /// <summary>
            /// Automagically fills out the necessary filter information for retrieving the current user certificate
            /// </summary>
            public static CertificateFilter GetCurrentUserCertificateFilter()
            {
                // Uses AutoDetectDomain; FindLocalCertificateIgnoringDomain retries with the
                // AssumeDomain and AssumeNoDomain patterns when this subject finds nothing.
                var subject = CertificateDistinguishedNameHelper.GetMyClientCertificateSubjectName(CertificateSubjectConstructionPatterns.AutoDetectDomain);
                return new CertificateFilter
                {
                    Subject = subject,
                    StoreLocation = StoreLocation.CurrentUser,
                    StoreName = StoreName.My,
                    CertificatePurpose = CertificatePurpose.Authentication,
                    // DISCLAIMER: Pfx format is used to include the PRIVATE keys so that signing can occur. Private keys are not readable in PEM.
                    CertificateFormat = CertificateFormat.Pfx,
                };
            }

            public static CertificateFilter GetSiteEncryptionCertificateFilter()
            {
                // Passing the configured site code makes the overload below take its current-site
                // branch.
                return GetSiteEncryptionCertificateFilter(CompanySettings.SiteCode, DateTime.Now);
            }

            /// <summary>
            /// Automagically fills out the necessary filter information for retrieving the site wide encryption certificate
            /// </summary>
            public static CertificateFilter GetSiteEncryptionCertificateFilter(string siteCode, DateTime forDate)
            {
                // The local site's certificate is read from the personal store in Pfx format for
                // decryption. Another site's certificate is read from TrustedPeople in Pem format
                // for encryption. The local subject is built from the full date, another site's
                // only from the year.
                var isCurrentSite = siteCode == CompanySettings.SiteCode;
                var storeName = isCurrentSite ? StoreName.My : StoreName.TrustedPeople;
                var subject = isCurrentSite 
                    ? CertificateDistinguishedNameHelper.GetMySiteEncryptionCertSubjectName(forDate) 
                    : CertificateDistinguishedNameHelper.GetSiteEncryptionCertSubjectName(siteCode, forDate.Year);
                var certificatePurpose = isCurrentSite ? CertificatePurpose.Decryption : CertificatePurpose.Encryption;
                var certificateFormat = isCurrentSite ? CertificateFormat.Pfx : CertificateFormat.Pem;
                var filter = new CertificateFilter
                {
                    Subject = subject,
                    StoreLocation = StoreLocation.CurrentUser,
                    StoreName = storeName,
                    CertificatePurpose = certificatePurpose,
                    CertificateFormat = certificateFormat,
                };
                if (isCurrentSite)
                {
                    // Copying the subject into DistinguishedName makes FindLocalCertificate
                    // require an exact full-name match for the local site instead of a substring
                    // match.
                    filter.DistinguishedName = filter.Subject;
                }
                return filter;
            }

            /// <summary>
            /// Creates a certificate filter for the publicly shared recovery certificate
            /// </summary>
            public static CertificateFilter GetRecoveryCertificateFilter()
            {
                // Only DistinguishedName is set, so the search needs an exact subject match.
                var distinguishedName = CertificateDistinguishedNameHelper.GetRecoveryCertSubjectName();
                return new CertificateFilter
                {
                    DistinguishedName = distinguishedName,
                    StoreLocation = StoreLocation.LocalMachine,
                    StoreName = StoreName.TrustedPeople,
                    CertificatePurpose = CertificatePurpose.Encryption,
                    CertificateFormat = CertificateFormat.Pem,
                };
            }

            public static CertificateFilter GetServerCertificateFilter(string siteCode, string serverName)
            {
                // Pfx is chosen only when both the site code and the server name match this
                // machine; the store is LocalMachine\My either way.
                var isCurrentSite = siteCode == CompanySettings.SiteCode && serverName == Environment.MachineName;
                var subject = CertificateDistinguishedNameHelper.GetServerCertificateSubjectName(siteCode, serverName);
                var filter = new CertificateFilter
                {
                    Subject = subject,
                    StoreLocation = StoreLocation.LocalMachine,
                    StoreName = StoreName.My,
                    CertificatePurpose = CertificatePurpose.SSL,
                    CertificateFormat = isCurrentSite ? CertificateFormat.Pfx : CertificateFormat.Pem,
                };
                return filter;
            }
        }
        /// <summary>
        /// Formats the value as space-separated hex byte pairs, dropping only the leading "00"
        /// pairs. For example, 0x1A2B gives "0000001A2B", then "1A 2B". Likewise, 0x10002
        /// gives "0000010002", then "01 00 02".
        /// </summary>
        public static string SerialNumberToString(int serialNumber)
        {
            // X10 pads to ten hex digits, and the loop reads them two at a time. "00" pairs are
            // skipped only until the first non-zero pair; after that every pair, including "00",
            // is kept. A value of 0 gives only "00" pairs and so an empty string.
            var serialNumberAsHexString = serialNumber.ToString("X10");
            var builder = new StringBuilder();
            var decodedInput = new char[2];
            int idx;
            for(int i = 0; i < serialNumberAsHexString.Length; i++)
            {
                idx = i % 2;
                decodedInput[i % 2] = serialNumberAsHexString[i];
                if (idx == 1)
                {
                    if (builder.Length > 0 || !(decodedInput[0] == '0' && decodedInput[1] == '0'))
                    {
                        builder.Append(' ');
                        builder.Append(decodedInput);
                    }
                }

            }
            // Each kept pair is preceded by a space, so TrimStart removes just the first one.
            return builder.ToString().TrimStart();
        }

        public static IEncryptionProvider GetEncryptionProvider()
        {
            // A new provider is created on each call.
            return new AesProvider();
        }

        public static ISignatureProvider GetSignatureProvider()
        {
            return new SignatureProvider();
        }
        

        public static byte[] SignAndEncrypt(byte[] data, ICertificateManager certificateManager, string publicKey)
        {
            // A null manager passes null for both the signing and the encryption manager rather
            // than failing.
            return certificateManager == null 
                ? SignAndEncrypt(data, null, null, publicKey)
                : SignAndEncrypt(data, certificateManager.SigningCertificateManager, certificateManager.EncryptionCertificateManager, publicKey);
        }

        public static byte[] SignAndEncrypt(byte[] data, ISigningCertificateManager signingCertificateManager = null, IEncryptionCertificateManager encryptionCertificateManager = null, string publicKey = null)
        {
            
            // GetValidCurrentKeyName opens or creates the key container before its name is used
            // for signing.
            var keyManager = new CryptoKeyManager();
            var keyName = keyManager.GetValidCurrentKeyName();

            var signatureProvider = GetSignatureProvider();
            // Signing comes first and the signed output is what gets encrypted, so
            // DecryptAndVerifySignature must decrypt before it validates.
            data = signatureProvider.SignBytes(data, signingCertificateManager, keyName);
            
            return GetEncryptionProvider().EncryptBytes(data, encryptionCertificateManager, publicKey);
        }

        public static byte[] DecryptAndVerifySignature(byte[] data, ICertificateManager certificateManager, string publicKey)
        {
            // The combined manager is split into its encryption and signing parts; the parameter
            // order here is the reverse of SignAndEncrypt's.
            return DecryptAndVerifySignature(data, certificateManager.EncryptionCertificateManager, certificateManager.SigningCertificateManager, publicKey);
        }

        public static byte[] DecryptAndVerifySignature(byte[] data, IEncryptionCertificateManager encryptionCertificateManager = null, ISigningCertificateManager signingCertificateManager = null, string publicKey = null)
        {
            var decrypted = DecryptWithKeySupport(data, encryptionCertificateManager);

            byte[] validatedBytes;
            // Only the bytes returned through validatedBytes are handed back; a failed check
            // throws instead of returning anything.
            if (!GetSignatureProvider().ValidateSignature(decrypted, out validatedBytes, signingCertificateManager, publicKey))
            {
                throw new Exception("The signature could not be validated.");
            }
            return validatedBytes;
        }

        /// <summary>
        /// The three durations pair with the three minimum lengths below in
        /// GetMinimumKeyLengthForDuration: the longer a key stays valid, the longer it must be.
        /// </summary>
        public static readonly TimeSpan Range1MaxDuration = TimeSpan.FromDays(30);
        public static readonly TimeSpan Range2MaxDuration = TimeSpan.FromDays(90);
        public static readonly TimeSpan Range3MaxDuration = TimeSpan.FromDays(731);
        /// <summary>
        /// Random bytes requested per batch. Bytes rejected as characters are discarded, so several
        /// batches may be needed.
        /// </summary>
        public const int RNGPoolSize = 50;

        /// <summary>
        /// ANDing a byte with 0x7F clears its top bit, mapping each random byte into ASCII 0–127.
        /// </summary>
        public const int MostSignificantBitMask = 0x7F;

        public const int Range1MinimumKeyLength = 9;
        public const int Range2MinimumKeyLength = 12;
        public const int Range3MinimumKeyLength = 15;

        /// <summary>
        /// Applies both when no expiry is given and as the length from which keys receive the
        /// version prefix.
        /// </summary>
        public const int LongestMinimumKeyLength = 25;

        /// <summary>
        /// The version prefix for all keys created for Limited Use Tokens.
        /// </summary>
        private const string _LimitedUseTokenKeyVersion = "01";

        /// <summary>
        /// ASCII codes for '0' and '9', bounding the digits IsAuthorizedNumber accepts; '0' itself
        /// is also rejected as ambiguous.
        /// </summary>
        private const int _ASCII_0 = 48;
        private const int _ASCII_9 = 57;

        private const int _ASCII_I = 73;
        private const int _ASCII_O = 79;

        private const int _ASCII_i = 105;
        private const int _ASCII_o = 111;

        /// <summary>
        /// With no expiry, or one at least 731 days away, 25 characters are required. An expiry 10
        /// days ahead requires 9, and exactly 30 days ahead falls into the next range and requires
        /// 12. An expiry already past gives a negative duration and so 9.
        /// </summary>
        public static string GetRandomizedKey(DateTime? expireUTC = null, int? maxUses = null, int? length = null)
        {
            var minKeyLength = GetMinimumKeyLengthForDuration(expireUTC == null ? (TimeSpan?)null : expireUTC - DateTime.UtcNow);
            length = length ?? minKeyLength;

            // A length shorter than the duration's minimum throws, with both values stored in the
            // exception's Data.
            if (length < minKeyLength)
            {
                var argEx = new ArgumentException(@"length")
                {
                    Data =
                    {
                        {"length", length},
                        {"minKeyLength", minKeyLength}
                    }
                };

                throw argEx;
            }
            var randomizedKey = new StringBuilder(length.Value);
            var key = new byte[RNGPoolSize];
            var randomProvider = RandomNumberGenerator.Create();
            while (randomizedKey.Length < length)
            {
                randomProvider.GetBytes(key);
                foreach (var rand in key)
                {
                    // ensure we don't exceed the key length
                    if (randomizedKey.Length == length)
                        break;

                    // Kept characters are A–Z and a–z except I, i, O and o, plus 1–9: 57 symbols.
                    // All other masked bytes are dropped, so the loop may need more than one
                    // batch.
                    var randChar = (byte)(rand & MostSignificantBitMask); // FIRST bit shouldn't be set because we'd like to use printable alpha
                    if (IsHumanReaderAmbiguousCharacter(randChar)) // IiOo0 are confusing and should be avoided 
                    {
                        continue;
                    }
                    if (!IsAuthorizedAlpha(randChar) && !IsAuthorizedNumber(randChar)) // skip unreadable and special characters
                    {
                        continue;
                    }
                    randomizedKey.Append((char)randChar);
                }
            }
            var keyString = randomizedKey.ToString();
            // Keys of 25 or more characters have their first two random characters replaced by the
            // "01" version, so the length is unchanged: 25 characters become "01" plus 23 random
            // ones. The key text is alphanumeric, so Format finds no braces to interpret.
            if (length >= LongestMinimumKeyLength)
                keyString = string.Format(_LimitedUseTokenKeyVersion + keyString.Substring(2));

            return keyString;
        }

        private static int GetMinimumKeyLengthForDuration(TimeSpan? duration = null)
        {
            // A null duration makes every lifted comparison false and falls through to the longest
            // length.
            if (duration < Range1MaxDuration)
                return Range1MinimumKeyLength;

            if (duration < Range2MaxDuration)
                return Range2MinimumKeyLength;

            if (duration < Range3MaxDuration)
                return Range3MinimumKeyLength;

            return LongestMinimumKeyLength;
        }

        private static bool IsAuthorizedAlpha(byte b)
        {
            // ASCII A–Z and a–z.
            return (b >= 0x41 && b <= 0x5A) || (b >= 0x61 && b <= 0x7A);
        }

        private static bool IsAuthorizedNumber(byte b)
        {
            return b >= _ASCII_0 && b <= _ASCII_9;
        }

        private static IEncryptionCertificateManager DefaultEncryptionCertificateManager
        {
            get { return _DefaultEncryptionCertificateManager; }
        }

        private static bool IsHumanReaderAmbiguousCharacter(byte b)
        {
            switch (b)
            {
                case _ASCII_i:
                case _ASCII_I:
                case _ASCII_o:
                case _ASCII_O:
                case _ASCII_0:
                    return true;
                default:
                    return false;
            }
        }
        
        // ReSharper disable SuggestBaseTypeForParameter
        private static byte[] DecryptWithKeySupport(byte[] data, IEncryptionCertificateManager encryptionCertificateManager)
        {
            // The key container name is obtained the same way SignAndEncrypt obtains it, so both
            // sides resolve to the container CryptoKeyManager finds usable.
            var keyManager = new CryptoKeyManager();
            var keyName = keyManager.GetValidCurrentKeyName();
            var encryptionProvider = GetEncryptionProvider();
            var decrypted = encryptionProvider.DecryptBytes(data, encryptionCertificateManager, keyName);
            return decrypted;
        }

        public static string Decrypt(string cipherText, IEncryptionCertificateSource certificateSource = null)
        {
            // Empty input, or text not recognized as encrypted, comes back unchanged, so plaintext
            // passes through.
            if (string.IsNullOrEmpty(cipherText) || !EncryptionHelper.IsEncrypted(cipherText))
            {
                return cipherText;
            }
            var encryptionService = GetEncryptionProvider();
            return encryptionService.DecryptString(cipherText, certificateSource ?? DefaultEncryptionCertificateManager);
        }

        public static byte[] Decrypt(byte[] cipherData, IEncryptionCertificateSource certificateSource = null)
        {
            if (cipherData == null || cipherData.Length == 0 || !EncryptionHelper.IsEncrypted(cipherData))
            {
                return cipherData;
            }
            return GetEncryptionProvider().DecryptBytes(cipherData, certificateSource ?? DefaultEncryptionCertificateManager);
        }

        public static string Encrypt(string plainText, IEncryptionCertificateManager certificateManager = null)
        {
            // Whitespace-only and already-encrypted text is returned unchanged, so calling Encrypt
            // twice does not encrypt twice.
            if (string.IsNullOrWhiteSpace(plainText) || EncryptionHelper.IsEncrypted(plainText))
            {
                return plainText;
            }
            var encryptionService = GetEncryptionProvider();
            return encryptionService.EncryptString(plainText, certificateManager ?? DefaultEncryptionCertificateManager);
        }

        public static byte[] Encrypt(byte[] data, IEncryptionCertificateManager certificateManager = null)
        {
            // Null, empty and already-encrypted data is returned as given.
            if (data == null || data.Length == 0 || EncryptionHelper.IsEncrypted(data))
            {
                return data;
            }
            return GetEncryptionProvider().EncryptBytes(data, certificateManager ?? DefaultEncryptionCertificateManager);
        }
        // ReSharper restore SuggestBaseTypeForParameter

        internal static string ComputeThumbprintForKey(RSAParameters rsaParameters)
        {
            // The result is the Base64 SHA-256 hash of the modulus alone, 44 characters for the
            // 32-byte hash; the exponent plays no part.
            using (var sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(rsaParameters.Modulus));
            }
        }

        /// <summary>
        /// Cached by IsPkiReady, which can only move it from false to true.
        /// </summary>
        private static bool _PkiReady;
    }
}
