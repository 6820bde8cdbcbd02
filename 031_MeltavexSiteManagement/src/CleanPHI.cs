/*
 * Background job that, once per machine, finds one specific study folder on any ready drive and
 * deletes it. The study folder must sit under a patient folder, which must sit under a group
 * folder. TryAction decides whether to run, resets two flags and calls SearchAndDestroy, which
 * chains three FindFolder searches per drive. FindFolder raises _wasAborted when the quit handle
 * is signaled, and SearchAndDestroy raises _hadErrors on any failure. The "PHI Cleaned" setting is
 * written only when neither flag was raised, so an aborted or failed pass is repeated on a later
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Meltavex.BackgroundJobs;
using Meltavex.Common.Configuration;
using Meltavex.Common.Installation;
using Meltavex.Instrumentation;

namespace Meltavex.SiteManagement
{
    public class CleanPHI : BackgroundJobBase
    {
        public CleanPHI() : base("CleanKnownPHI", System.Threading.ThreadPriority.BelowNormal)
        {
        }

        /// <summary>
        /// Both flags are reset before each pass, and either one being true keeps the machine from
        /// being marked as cleaned.
        /// </summary>
        private bool _wasAborted = false;
        private bool _hadErrors = false;

        public override bool TryAction(System.Threading.WaitHandle quitHandle)
        {
            var settings = new ApplicationSettings();
            //this Omega Replacement has been updated to run at every subsequant boot up if its not yet cleaned,
            if (settings.Machine.GetBool("PHI Cleaned", false) == false)
            {
                // When the service list cannot be read, true is returned without setting
                // TaskComplete, so the job is not finished and the setting stays unset.
                try
                {
                    // only clean up the PHI if this is a MeltaVex PACS system
                    if (!InstalledServices.GetInstalledServiceNames().Any(s => s.Equals("NovaPACS Remote Data Access")))
                    {
                        TaskComplete = true;
                        return true;
                    }
                }
                catch
                {
                    return true;
                }

                try
                {
                    _wasAborted = _hadErrors = false;
                    //NR-DEMOSALES - 1.2.840.10008.114051.851149.1850320634.412263477.1538105637 - 742868163
                    SearchAndDestroy("NR-DEMOSALES", "742868163", "1.2.840.10008.114051.851149.1850320634.412263477.1538105637", quitHandle);
                    if (!_wasAborted && !_hadErrors)
                    {
                        settings.Machine.SetBool("PHI Cleaned", true);
                        TaskComplete = true;
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                TaskComplete = true;
                return true;
            }
        }

        private void SearchAndDestroy(string groupName, string patientID, string studyUID, WaitHandle quit)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady || _wasAborted)
                    continue;

                var rootDir = new DirectoryInfo(drive.Name);
                try
                {
                    // Each search starts where the last match was found: the group folder anywhere
                    // under the drive root, then the patient folder anywhere below it, then the
                    // study folder. Only the first match at each level is used.
                    if (FindFolder(rootDir, groupName, quit, out var groupFolder) &&
                        FindFolder(groupFolder, patientID, quit, out var patientFolder) &&
                        FindFolder(patientFolder, studyUID, quit, out var studyFolder))
                    {
                        Logging.Default.Verbose($"Cleaning PHI found in {studyFolder.FullName}");
                        foreach (var file in studyFolder.GetFiles())
                        {
                            file.Delete();
                        }
                        studyFolder.Delete(true);
                    }
                }
                catch
                {
                    // keep going with the other drives, but do not mark the machine as cleaned
                    _hadErrors = true;
                }
            }
        }

        bool FindFolder(DirectoryInfo parentFolder, string folderName, WaitHandle quit, out DirectoryInfo foundFolder)
        {
            foundFolder = parentFolder;
            // WaitOne with a zero timeout only polls the quit handle. Once it is signaled, every
            // further call returns false at once, which unwinds the whole search.
            if (!quit.WaitOne(TimeSpan.Zero))
            {

                // A folder that cannot be listed is skipped along with its subtree, and the search
                // goes on with its siblings.
                try
                {
                    foreach (var folder in parentFolder.EnumerateDirectories())
                    {
                        if (folder.Name == folderName)
                        {
                            foundFolder = folder;
                            return true;
                        }

                        if (FindFolder(folder, folderName, quit, out foundFolder))
                        {
                            return true;
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            else
            {
                _wasAborted = true;
            }
            return false;
        }
    }
}
