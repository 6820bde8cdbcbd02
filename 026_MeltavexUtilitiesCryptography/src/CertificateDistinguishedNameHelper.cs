/*
 * Builds distinguished-name strings for site encryption, recovery, server and client certificates,
 * all under the organization in CorporationName. Site encryption names rotate by year, or by week
 * when RapidExpirationMode is on. That flag and the domain status are each detected once and
 * cached in static fields. Domain detection falls back to a domain name saved in the registry by
 * an earlier successful lookup.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;
using Meltavex.Common.Configuration;

namespace Meltavex.Utilities.Cryptography {
	public static class CertificateDistinguishedNameHelper {
		private const string CorporationName = "Meltavex Corporation";
		/// <summary>
		/// Null means not yet detected; the getter fills it on first use and never checks again.
		/// </summary>
		private static bool? _RapidExpirationMode = null;

		public static bool RapidExpirationMode {
			get {
				/*
				 * Rapid certificate expiration ONLY works on non-domain
				 * connected computers.
				 */
				if (!_RapidExpirationMode.HasValue) {
					// Set first so that any failure below leaves the mode off.
					_RapidExpirationMode = false;

					try {
						Domain.GetComputerDomain();
						// If we get this far, then it's a domain computer, and we never allow it.
					} catch (Exception) {
						try {
							RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Meltavex", false);
							// A missing Software\Meltavex key makes OpenSubKey return null, and
							// the resulting exception is logged by the inner catch with the mode
							// left off.
							if (key.GetValueNames().Contains("Certificate Expiration Mode")) {
								var value = key.GetValue("Certificate Expiration Mode");
								Trace.WriteLine("Certificate Expiration Mode has a value and it's type is " + value.GetType().Name);

								// Only an integer value equal to 5 turns the mode on; strings and
								// other numbers leave it off.
								if (value is int) {
									int actualValue = (int) value;
									if (actualValue == 5) {
										Trace.WriteLine("NOTICE! Rapid certificate expiration is enabled.");
										_RapidExpirationMode = true;
									}
								}
							}
						} catch (Exception exception) {
							Trace.WriteLine(string.Format("Error determining {0}. Using false. Error: {1}", "Certificate Expiration Mode", exception));
						}
					}
				}

				return _RapidExpirationMode.GetValueOrDefault(false);
			}
		}

		public static string GetMyCurrentSiteEncryptionCertSubjectName() {
			return GetMySiteEncryptionCertSubjectName(DateTime.Now);
		}

		public static string GetMySiteEncryptionCertSubjectName(DateTime forDate) {
			return GetSiteEncryptionCertSubjectName(CompanySettings.SiteCode, forDate, CertificateDistinguishedNameHelper.RapidExpirationMode);
		}

		public static string GetSiteEncryptionCertSubjectName(string siteCode, DateTime forDate, bool rapidExpirationMode) {
			if (rapidExpirationMode) {
				DateTimeFormatInfo dfi = DateTimeFormatInfo.CurrentInfo;
				// Week numbers follow the current culture's calendar, week rule and first day, so
				// one date can give different numbers under different cultures.
				int weekOfYear = dfi.Calendar.GetWeekOfYear(forDate, dfi.CalendarWeekRule, dfi.FirstDayOfWeek);
				return GetSiteEncryptionCertSubjectName(siteCode, forDate.Year, weekOfYear);
			} else {
				return GetSiteEncryptionCertSubjectName(siteCode, forDate.Year);
			}
		}

		public static string GetSiteEncryptionCertSubjectName(string siteCode, int year) {
			// Example: site "S1" gives "CN=S1 <year> Encryption Certificate, O=Meltavex
			// Corporation"; the weekly overload adds "-<week>" after the year.
			string descriptiveName = string.Format("{0} {1} Encryption Certificate", siteCode, year);
			return "CN=" + descriptiveName + ", O=" + CorporationName;
		}

		internal static string GetSiteEncryptionCertSubjectName(string siteCode, int year, int weekNumber) {
			string descriptiveName = string.Format("{0} {1}-{2} Encryption Certificate", siteCode, year, weekNumber);
			return "CN=" + descriptiveName + ", O=" + CorporationName;
		}

		public static string GetRecoveryCertSubjectName() {
			return "CN=Meltavex Data Recovery Certificate, O=" + CorporationName;
		}

		public static string GetMyServerCertificateSubjectName() {
			return GetServerCertificateSubjectName(CompanySettings.SiteCode, Environment.MachineName);
		}

		public static string GetServerCertificateSubjectName(string siteCode, params string[] dnsName) {
			// Only the first DNS name is used; an empty array makes First throw.
			return "CN=" + dnsName.First() + ", OU=" + siteCode + ", O=" + CorporationName;
		}

		public static string GetMyClientCertificateSubjectName(CertificateSubjectConstructionPatterns constructionPattern
				= CertificateSubjectConstructionPatterns.AutoDetectDomain) {
			string userName = GetUserName();

			// If we are LSA use MachineSID
			if (IsLsaUser())
				userName = MachineSID ?? throw new Exception("Missing MachineSID");

			// AutoDetectDomain reaches the default branch, which asks OnDomain; domain names omit
			// the OU, while non-domain names add the site code as OU.
			switch (constructionPattern) {
				case CertificateSubjectConstructionPatterns.AssumeDomain:
					return GetClientCertificateSubjectNameDomain(userName);

				case CertificateSubjectConstructionPatterns.AssumeNoDomain:
					return GetClientCertificateSubjectNameNonDomain(CompanySettings.SiteCode, userName);

				default:
					if (OnDomain)
						return GetClientCertificateSubjectNameDomain(userName);

					return GetClientCertificateSubjectNameNonDomain(CompanySettings.SiteCode, userName);
			}
		}

		public static string GetClientCertificateSubjectNameNonDomain(string siteCode, string userName) {
			return "CN=" + userName + ", OU=" + siteCode + ", O=" + CorporationName;
		}

		public static string GetClientCertificateSubjectNameDomain(string userName) {
			return "CN=" + userName + ", O=" + CorporationName;
		}

		private static string GetUserName() {
			return WindowsIdentity.GetCurrent().Name;
		}

		private static bool IsLsaUser() {
			return WindowsIdentity.GetCurrent().IsSystem;
		}

		/// <summary>
		/// Cached domain status, computed once per process by OnDomain.
		/// </summary>
		private static bool? _OnDomain;

		private static bool OnDomain {
			get {
				if (_OnDomain == null) {
					try {
						// A successful lookup also saves the domain name, so later runs that can't
						// reach the domain still count as on it.
						SavedDomain = Domain.GetComputerDomain().Name;
						_OnDomain = true;
					} catch (Exception) {
						// Falls back to the saved name; an empty or absent value means not on a
						// domain.
						_OnDomain = !string.IsNullOrWhiteSpace(SavedDomain);
					}
				}

				return _OnDomain.Value;
			}
		}

		/// <summary>
		/// Must be assigned before GetMyClientCertificateSubjectName runs under the SYSTEM account,
		/// or that method throws.
		/// </summary>
		public static string MachineSID;

		private static string SavedDomain {
			get {
				try {
					// The null-conditional chain yields null when either key is missing; an absent
					// value yields the empty-string default.
					return Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System", false)?
						.OpenSubKey("Meltavex")?
						.GetValue("Domain", string.Empty) as string;
				} catch (Exception) {
					// Let's not fail.  There is a chance the key doesn't exist
					// or we don't have permission for some other reason
					return null;
				}
			}
			set {
				if (string.IsNullOrWhiteSpace(value))
					return;
				try {
					// OpenSubKey never creates keys, so nothing is written unless System\Meltavex
					// already exists.
					RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System", true)?
						.OpenSubKey("Meltavex", true);
					if (key == null)
						return;

					key.SetValue("Domain", value, RegistryValueKind.String);
				} catch (Exception) {
					// Let's not fail, and just assume the computer isn't configured
					// as a part of a domain, so we'll use the site code for certificates.
				}
			}
		}
	}
}
