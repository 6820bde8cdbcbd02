/*
 * Extension methods that validate SystemRequirement entries and install the two installable kinds:
 * a minimum .NET Framework version and a minimum .NET runtime version. Install dispatches on the
 * requirement name. Each upgrade path checks a static once-per-process guard and the installed
 * version, and honors a result file left by an installer run since the last boot. It then
 * downloads the installer into an Updates folder if missing, and RunInstaller runs it silently and
 * writes a new result file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using Meltavex.Common.Configuration;
using Meltavex.Common.Installation;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Remoting;
using Meltavex.Instrumentation;
using Meltavex.Remote.Client;
using Meltavex.Remoting;
using Meltavex.Security;
using Meltavex.SiteManagement.Installation;
using Microsoft.Win32;

namespace Meltavex.SiteManagement
{
    static class SystemRequirementProcessor
    {
        /// <summary>
        /// Set as soon as a framework upgrade is tried, so later calls in the same process return
        /// false at once. It is cleared only when the download throws.
        /// </summary>
        static bool _DotNetFrameworkUpgradeAttempted = false;
        /// <summary>
        /// Same guard, kept per runtime and required version and keyed as runtime_version. For
        /// example, runtime R with version 6.0 uses key R_6.0, and other pairs are tracked
        /// separately.
        /// </summary>
        static Dictionary<string, bool> _DotNetRuntimeUpgradeAttempted = new Dictionary<string, bool>();
        
        public static void Validate(this SystemRequirement systemRequirement)
        {
            // Looks up the validator by requirement name and lets it check the value, and anything
            // the validator throws reaches the caller.
            Installation.RequirementValidator.GetValidator(systemRequirement.RequirementName).Validate(systemRequirement.Value);
        }

        /// <summary>
        /// Must list the same names as the cases in Install, since CanInstall answers from this set
        /// and Install throws NotSupportedException for any other name.
        /// </summary>
        private static readonly HashSet<string> SystemRequirementsThatHaveAnInstallMethod = 
            new HashSet<string> {"Minimum .Net Framework Version", "Minimum .Net Runtime Version"};

        public static bool CanInstall(this SystemRequirement systemRequirement)
        {
            return SystemRequirementsThatHaveAnInstallMethod.Contains(systemRequirement.RequirementName);
        }
        
        public static bool Install(this SystemRequirement systemRequirement)
        {
            switch (systemRequirement.RequirementName)
            {
                case "Minimum .Net Framework Version":
                    return UpgradeDotNetFramework();
                case "Minimum .Net Runtime Version":
                    // Splits the requirement value into a version and a runtime name, which
                    // UpgradeDotNetRuntime takes in the reverse order.
                    MinimumDotNetRuntimeVersion.GetVersionAndRuntimeFromRequirementValue(systemRequirement.Value, out var version, out var runtime);
                    return UpgradeDotNetRuntime(runtime, version);
                default:
                    throw new NotSupportedException(
                        $"The system requirement '{systemRequirement.RequirementName}' " +
                        "does not have a supported install method.");
            }
        }

        /// <summary>
        /// Returns true only when the installer ran in this call and reported 0 or 3010. False
        /// means it was already tried, the framework is already at 4.7.2 or later, a reboot is
        /// pending, or the install failed.
        /// </summary>
        public static bool UpgradeDotNetFramework()
        {
            //<systemrequirement>
            //  <requirementname>Minimum .Net Framework Version</requirementname>
            //  <value>4.6</value>
            //</systemrequirement>
            if (_DotNetFrameworkUpgradeAttempted)
            {
                return false;
            }

            _DotNetFrameworkUpgradeAttempted = true;
            // The guard is set before this check, so a machine found up to date is not checked
            // again in this process.
            if (EnvironmentHelper.DotNetFrameworkVersion() >= new Version(4, 7, 2))
            {
                Logging.Default.Verbose("The .Net Framework is already up to date.");
                return false;
            }

            // Download hotfix https://www.microsoft.com/en-us/download/details.aspx?id=56847
            const string dotNetUpdateFileName = "NDP472-KB4054530-x86-x64-AllOS-ENU.exe";
            const string updateName = "Net Framework 4.7.2";

            InstallLog.BeginInstall("Net Framework Update");
            var xmlSerializer = new XmlSerializer(typeof(InstallationProcessor.CommandResult));

            try
            {
                // The Updates folder under the product install path holds both the downloaded
                // installer and its .result file.
                var workingDirectory =
                    new DirectoryInfo(Path.Combine(
                        Path.Combine(new ProductSettings("Site Management", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version).ProductInstallPath,
                            "InstallationManager"), "Updates"));
                
                if (!workingDirectory.Exists)
                    workingDirectory.Create();
                else
                {
                    // check for pending result files
                    var resultFile = new FileInfo(Path.Combine(workingDirectory.FullName, dotNetUpdateFileName + ".result"));
                    if (resultFile.Exists)
                    {
                        InstallationProcessor.CommandResult result = null;
                        using (var resultStream = resultFile.OpenRead())
                        {
                            result = xmlSerializer.Deserialize(resultStream) as InstallationProcessor.CommandResult;
                        }

                        // A result file only counts if it was written after the last boot. With
                        // exit code 1641 or 3010 the framework is waiting on a reboot, so nothing
                        // is run again. An older file, or any other code, falls through to the
                        // install step.
                        if (result != null && result.TimeUtc > InstallationProcessor.LastBootTime.ToUniversalTime())
                        {
                            // we ran the installer since the last reboot
                            if (result.ReturnCode == 1641 || result.ReturnCode == 3010)
                            {
                                Logging.Default.Warning("The .Net Framework has been updated but requires a reboot to complete.");
                                // this is not fatal, there may be other installers who want to run, so indicate that
                                // we completed nothing this being that we had already completed it
                                return false;
                            }
                        }
                    }
                }

                // Install
                bool downloadFailed = false;
                try
                {
                    // downloadFailed is an out argument, so the value the callee sets before it
                    // rethrows is already visible in the catch below.
                    return InstallDotNetFrameworkUpdate(workingDirectory, dotNetUpdateFileName, xmlSerializer, updateName, out downloadFailed);
                }
                catch
                {
                    // Only a failed download clears the guard, so a later call can retry. An
                    // exception raised after the download leaves the guard set.
                    if (downloadFailed)
                        _DotNetFrameworkUpgradeAttempted = false;

                    throw;
                }
            }
            finally
            {
                // Runs whether the install returned or threw, closing the log section opened by
                // BeginInstall.
                InstallLog.EndInstall();
            }

            return false;
        }

        private static bool InstallDotNetFrameworkUpdate(DirectoryInfo workingDirectory, string dotNetUpdateFileName, XmlSerializer xmlSerializer,
            string updateName, out bool downloadFailed)
        {
            var dotNetUpdateInfo = new FileInfo(Path.Combine(workingDirectory.FullName, dotNetUpdateFileName));

            downloadFailed = false;
            // An installer left in the folder by an earlier call is reused without downloading.
            if (!dotNetUpdateInfo.Exists)
            {
                try
                {
                    // GetAwaiter().GetResult() blocks until the transfer finishes and rethrows its
                    // original exception rather than an AggregateException. The installer is
                    // requested by file name alone.
                    FileTransfer.GetFileAsync(dotNetUpdateFileName, dotNetUpdateInfo.FullName, quit: InstallationProcessor.QuitEvent).GetAwaiter()
                        .GetResult();
                }
                catch (Exception)
                {
                    downloadFailed = true;
                    throw;
                }
            }

            return RunInstaller(workingDirectory, dotNetUpdateInfo, xmlSerializer, updateName);
        }


        public static bool UpgradeDotNetRuntime(string runtime, string requiredVersion)
        {
            Logging.Default.Verbose($"Checking for .Net Runtime update for {runtime} version {requiredVersion}");
            var guardKey = $"{runtime}_{requiredVersion}";
            if (_DotNetRuntimeUpgradeAttempted.TryGetValue(guardKey, out var attempted) && attempted)
            {
                return false;
            }

            _DotNetRuntimeUpgradeAttempted[guardKey] = true;
            // The returned info names the runtime whose installed version is compared, and says
            // whether the IIS support module must be checked too.
            var iisRuntimeCheckInfo = MinimumDotNetRuntimeVersion.GetRuntimeNameToCheckAndIISRuntimeSupportInfo(runtime);
            var runtimeVersionInstalled = EnvironmentHelper.DotNetVersion(iisRuntimeCheckInfo.RuntimeToCheck);

            //get the name of the appropriate windows hosting bundle from TELBEVEX.
            var sid = Win32.GetLocalMachineSID();
            var preferredConnectPointForAnyMeltavexServices = ConnectPointManager.GetPreferredConnectPoint();
            // The installer is chosen remotely. The file store is reached through the preferred
            // connect point and asked for the file that matches this machine's SID, the runtime
            // and the required version.
            IFileStore fileStore = Common.Remoting.RemotingHelper.GetRemoteObject<IFileStore>("FileStore", preferredConnectPointForAnyMeltavexServices);
            var versionQualifier = new VersionQualifier(requiredVersion);
            var installerFileInfo = fileStore.GetFileInformation(sid, runtime, versionQualifier);
            // An offer with no name or an unparsable version clears the guard so a later call can
            // retry. It then throws, with the runtime and versions attached in Data.
            if (string.IsNullOrEmpty(installerFileInfo?.Name) || !Version.TryParse(installerFileInfo.VersionString, out var installerVersion))
            {
                _DotNetRuntimeUpgradeAttempted[guardKey] = false;
                var exx = new Exception($"The required .Net Runtime is not available for download from TELBEVEX.");
                exx.Data.Add("Required .net runtime", runtime);
                exx.Data.Add("Required runtime version", runtimeVersionInstalled);
                if (installerFileInfo?.VersionString != null)
                {
                    exx.Data.Add("Available runtime version", installerFileInfo.VersionString);
                }
                else
                {
                    exx.Data.Add("Available runtime version", $"No valid runtime installers located.");
                }
                throw exx;
            }

            Logging.Default.Verbose($"The available .Net Runtime installer is {installerFileInfo.Name} & version is {installerFileInfo.VersionString}");

            bool isRequiredIISRuntimeSupportModuleUpToDate = MinimumDotNetRuntimeVersion.IsIISRuntimeSupportModuleUpToDate(iisRuntimeCheckInfo, installerVersion);
            // if the installed version && the available version are both less then the Required version, try to install the bundle

            bool isMinUpdateIsInstalled = runtimeVersionInstalled != null && runtimeVersionInstalled >= installerVersion;
            // The installed runtime is compared with the offered installer's version, not the
            // required one. For example, installed 6.0.10 against installer 6.0.8 counts as
            // current, while a missing runtime (null) never does. The IIS module only matters when
            // the info says it should be installed.
            bool isTargetIISRuntimeSupportModuleUpToDate = iisRuntimeCheckInfo.ShouldBeInstalled ? isRequiredIISRuntimeSupportModuleUpToDate : true;
            // Both conditions must hold to skip the install. This returns false before
            // BeginInstall, so nothing is logged as an install.
            if (isMinUpdateIsInstalled && isTargetIISRuntimeSupportModuleUpToDate)
            {
                Logging.Default.Verbose($"The .Net Runtime is already up to date.");
                return false;
            }

            InstallLog.BeginInstall("Net Runtime Update");
            var xmlSerializer = new XmlSerializer(typeof(InstallationProcessor.CommandResult));
            // The file name comes from the remote offer, so the pending-reboot check below only
            // sees results from an installer with that same name.
            var dotNetUpdateFileName = installerFileInfo.Name;
            
            try
            {
                var workingDirectory =
                    new DirectoryInfo(Path.Combine(
                        Path.Combine(new ProductSettings("Site Management", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version).ProductInstallPath,
                            "InstallationManager"), "Updates"));

                if (!workingDirectory.Exists)
                    workingDirectory.Create();
                else
                {
                    // check for pending result files
                    var resultFile = new FileInfo(Path.Combine(workingDirectory.FullName, dotNetUpdateFileName + ".result"));
                    if (resultFile.Exists)
                    {
                        InstallationProcessor.CommandResult result = null;
                        using (var resultStream = resultFile.OpenRead())
                        {
                            result = xmlSerializer.Deserialize(resultStream) as InstallationProcessor.CommandResult;
                        }

                        // Same pending-reboot rule as the framework path: a 1641 or 3010 result
                        // written since the last boot stops a second run.
                        if (result != null && result.TimeUtc > InstallationProcessor.LastBootTime.ToUniversalTime())
                        {
                            // we ran the installer since the last reboot
                            if (result.ReturnCode == 1641 || result.ReturnCode == 3010)
                            {
                                Logging.Default.Warning("The .Net Runtime has been updated but requires a reboot to complete.");
                                return false;
                            }
                        }
                    }
                }

                // Install
                bool downloadFailed = false;
                try
                {
                    // As in the framework path, only a failed download clears the guard for this
                    // key.
                    return InstallDotNetUpdate(workingDirectory, dotNetUpdateFileName, runtime, versionQualifier, xmlSerializer, runtime, out downloadFailed);
                }
                catch
                {
                    if (downloadFailed)
                        _DotNetRuntimeUpgradeAttempted[guardKey] = false;
                    throw;
                }
            }
            finally
            {
                InstallLog.EndInstall();
            }
        }

        private static bool InstallDotNetUpdate(DirectoryInfo workingDirectory, string dotNetUpdateFileName, string dotNetRuntime,
            VersionQualifier versionQualifier, XmlSerializer xmlSerializer, string updateName, out bool downloadFailed)
        {
            var dotNetUpdateInfo = new FileInfo(Path.Combine(workingDirectory.FullName, dotNetUpdateFileName));

            downloadFailed = false;
            if (!dotNetUpdateInfo.Exists)
            {
                Logging.Default.Verbose($"Downloading the .Net Runtime installer for {dotNetRuntime} version {versionQualifier.ProductVersion}");
                try
                {
                    // Unlike the framework download, this one is requested by runtime name plus
                    // version qualifier.
                    FileTransfer.GetFileAsync(dotNetRuntime, dotNetUpdateInfo.FullName, versionQualifier, quit: InstallationProcessor.QuitEvent).GetAwaiter()
                        .GetResult();
                }
                catch (Exception)
                {
                    downloadFailed = true;
                    throw;
                }
            }

            // ensures the previous .NET versions are retained until after the machine is restarted
            SetWhenPreviousRuntimeVersionsAreRemoved();

            return RunInstaller(workingDirectory, dotNetUpdateInfo, xmlSerializer, updateName);
        }

        private static void SetWhenPreviousRuntimeVersionsAreRemoved()
        {
            // CreateSubKey opens the key for writing, creating it if absent. The value is written
            // only when it is not already nextSession.
            using (var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NET"))
            {
                var currentSetting = subKey.GetValue("RemovePreviousVersion")?.ToString();
                if (currentSetting != null && currentSetting == "nextSession")
                    return;

                subKey.SetValue("RemovePreviousVersion", "nextSession", RegistryValueKind.String);
            }
        }

        private static bool RunInstaller(DirectoryInfo workingDirectory, FileInfo dotNetUpdateInfo, XmlSerializer xmlSerializer, string updateName)
        {
            // /q /norestart runs the installer silently and stops it from rebooting the machine,
            // so a needed reboot shows up only in the exit code.
            var startInfo = new ProcessStartInfo(dotNetUpdateInfo.FullName)
            {
                WorkingDirectory = workingDirectory.FullName,
                Arguments = "/q /norestart",
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            var dotNetUpdate = new Process
            {
                StartInfo = startInfo
            };
            Logging.Default.Verbose($"Executing {startInfo.FileName} {startInfo.Arguments}");
            dotNetUpdate.Start();
            // WaitForExit has no timeout, so this call blocks for as long as the installer runs.
            dotNetUpdate.WaitForExit();

            // The .result file is written beside the installer after every run, whatever the exit
            // code, and File.Create overwrites any earlier one. This is the file the
            // pending-reboot checks read on later calls.
            using (var resultStream = File.Create(dotNetUpdateInfo.FullName + ".result"))
            {
                xmlSerializer.Serialize(resultStream, new InstallationProcessor.CommandResult
                    {ReturnCode = dotNetUpdate.ExitCode, TimeUtc = DateTime.UtcNow});
            }

            // Exit codes 0 and 3010 return true, and every other code is logged as an error and
            // returns false.
            if (dotNetUpdate.ExitCode != 0)
            {
                // Possible Exit codes
                // 0: success
                // 3010: Hot fix successful but reboot needed. this will be asserted by as.RebootNeeded
                // 1641: hotfix successful but reboot initiated
                // 1633: The installer package is not supported by this processor type, typically this error indicates an attempt to install an x86 package on an x64 system.
                // 1602: Hotfix cancelled
                // 1638: Another version already installed
                // 1642: Hotfix not applicable to this product
                // 5100: The users system does not meet the minimum requirements
                //      It really does mean 5100 and not any number, but if you end up with this error and
                //      its not attached to Windows Server 2008.  This might mean the .net hotfix has
                //      already been applied and is no longer applicable
                // 750:  security/custom error2.  This does not require reboot, so this is the error when upgrade is already done
                // 736:  security/custom error2.  This typically requires reboot to complete upgrade.
                // 5104: A restart is required to un-install products that make up the .NET framework using package-based setup.
                //       The computer must be restarted before continuing this installation or service pack. https://support.microsoft.com/en-us/help/3019217
                // 1603: Fatal error during installation

                if (dotNetUpdate.ExitCode == 3010)
                {
                    Logging.Default.Warning($"The Microsoft {updateName} Installer update was successful, but requires a reboot.");
                    return true;
                }
                else
                {
                    Logging.Default.Error($"The Microsoft {updateName} Installer update failed.", dotNetUpdate.ExitCode.ToString(), null);
                    return false;
                }
            }
            else
            {
                Logging.Default.Notify($"The Microsoft {updateName} Installer update was successful.");
                return true;
            }
        }

    }
}
