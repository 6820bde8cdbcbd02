/*
 * A RetryTask that fetches the current license through a caller-supplied download delegate,
 * applies it, and then logs a critical warning when the license expires within five days. Both
 * steps catch every exception and only log it, so a failed download or an unreadable expiry date
 * does not make TaskManager retry the task.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Meltavex.Common.Configuration;

namespace Meltavex.Instrumentation.Tasks
{
    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    public class DownloadLicenseTask : RetryTask
    {
        /// <summary>
        /// Receives a relative name made of product, package and license file name joined by the
        /// platform directory separator, such as Prod\Pack\ followed by the file name on Windows,
        /// and returns the license bytes.
        /// </summary>
        public delegate byte[] LicenseDownloader(string licenseName);

        private readonly LicenseDownloader _downloadLicenseMethod;

        public DownloadLicenseTask(LicenseDownloader downloadLicenseMethod)
        {
            RetryInterval = TimeSpan.FromSeconds(30);
            Description = "Update License";
            TaskMethod = DownloadLicense;
            _downloadLicenseMethod = downloadLicenseMethod;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void DownloadLicense()
        {
            try
            {
                Logging.Default.Verbose("Attempting to download latest license.");
                var licenseName = string.Format("{1}{0}{2}{0}{3}",
                    Path.DirectorySeparatorChar,
                    License.Current.Product,
                    License.Current.Package,
                    License.LicenseFileName);
                License.Apply(_downloadLicenseMethod(licenseName));
                // Parsed with the current culture, from the license just applied.
                var expirationDate = DateTime.Parse(License.Current.Expiration);
                Logging.Default.Notify(string.Format("'{0}' license downloaded successfully (expires {1}).", License.Current.DisplayName, expirationDate.ToShortDateString()));
            }
            catch (Exception ex)
            {
                Logging.Default.Error("Unable to download latest license.", ex);
            }

            try
            {
                // Runs even when the download failed, checking whichever license is current. The
                // warning fires from five days before expiry onward, including after it: an expiry
                // at noon on day 10 warns from noon on day 5.
                var expirationDate = DateTime.Parse(License.Current.Expiration);
                if (DateTime.Now > expirationDate - TimeSpan.FromDays(5))
                {
                    Logging.Default.Warning(string.Format("The '{0}' license expires soon ({1}).", License.Current.DisplayName, expirationDate.ToShortDateString()), ErrorSeverity.Critical);
                }
            }
            catch (Exception ex)
            {
                Logging.Default.Error("Unable to determine license expiration date.", ex);
            }
        }
    }
}
