/*
 * Checks a minimum .NET runtime version, given either as a bare version or as "runtime:version".
 * The runtime name is mapped, with one special name also asking for the IIS support module DLL to
 * be present and current. The check passes only when the runtime version meets the request and,
 * where the module is required, the module's corrected major version is at least the runtime's
 * major version.
 */
using System;
using System.Diagnostics;
using System.IO;
using Meltavex.Instrumentation;

namespace Meltavex.SiteManagement.Installation
{
  public class MinimumDotNetRuntimeVersion : RequirementValidator
  {
    public const string Name = "Minimum .Net Runtime Version";
    public override string RequirementName => Name;

    /// <summary>
    /// "Microsoft.AspNetCore.App:8.0" gives runtime "Microsoft.AspNetCore.App" and version "8.0"; a
    /// bare "6.0" keeps the default runtime and gives version "6.0". Text after a second colon is
    /// dropped.
    /// </summary>
    public static void GetVersionAndRuntimeFromRequirementValue(string requirementValue, out string version, out string runtime)
    {
      string[] valueParts = requirementValue.Split(':');

      runtime = "Microsoft.NETCore.App";
      if (valueParts.Length > 1)
      {
        runtime = valueParts[0].Trim();
        version = valueParts[1].Trim();
      }
      else
      {
        version = valueParts[0].Trim();
      }
    }

    protected override bool IsValid(string argument, out string actualValue)
    {
      GetVersionAndRuntimeFromRequirementValue(argument, out string version, out string runtimeName);
      IISRuntimeSupportModuleInfo iisRuntimeSupportModuleInfo = GetRuntimeNameToCheckAndIISRuntimeSupportInfo(runtimeName);
      var runtimeVersion = EnvironmentHelper.DotNetVersion(iisRuntimeSupportModuleInfo.RuntimeToCheck);
      actualValue = runtimeVersion == null ? string.Empty : runtimeVersion.ToString();
      var requestedVersion = new Version(version);
      var isIISRuntimeSupportModuleUpToDate = IsIISRuntimeSupportModuleUpToDate(iisRuntimeSupportModuleInfo, runtimeVersion);
      var isRequestedRuntimeUpToDate = runtimeVersion != null && runtimeVersion >= requestedVersion;
      // When the module is not required, its result is ignored, so the false returned early by
      // IsIISRuntimeSupportModuleUpToDate does not fail the check.
      var iisRuntimeVersionOk = !iisRuntimeSupportModuleInfo.ShouldBeInstalled || isIISRuntimeSupportModuleUpToDate;
      return isRequestedRuntimeUpToDate && iisRuntimeVersionOk;
    }

    public static IISRuntimeSupportModuleInfo GetRuntimeNameToCheckAndIISRuntimeSupportInfo(string runtimeName)
    {
      var iisRuntimeSupportModuleInfo = new IISRuntimeSupportModuleInfo
      {
        RuntimeToCheck = runtimeName,
      };
      // This name is not a runtime itself: it is swapped for "Microsoft.AspNetCore.App" and flags
      // the IIS module as required.
      if (runtimeName.Equals("AspNetCoreRuntimeWithIISHostingBundle", StringComparison.InvariantCultureIgnoreCase))
      {
        iisRuntimeSupportModuleInfo.ShouldBeInstalled = true;
        iisRuntimeSupportModuleInfo.RuntimeToCheck = "Microsoft.AspNetCore.App";
      }

      return iisRuntimeSupportModuleInfo;
    }

    public static bool IsIISRuntimeSupportModuleUpToDate(IISRuntimeSupportModuleInfo iisRuntimeSupportModuleInfo, Version runtimeVersion)
    {
      if (!iisRuntimeSupportModuleInfo.ShouldBeInstalled)
      {
        return false;
      }

      // The module is looked for at a fixed path under the Program Files folder; a missing DLL
      // counts as out of date.
      string dllPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IIS\\Asp.Net Core Module\\V2\\aspnetcorev2.dll");
      var dllExists = File.Exists(dllPath);
      Logging.Default.Verbose($"IIS Runtime Support Module is {(dllExists ? "installed" : "not installed" )}.");

      if (!dllExists)
      {
        return false;
      }
      
      var versionInfo = FileVersionInfo.GetVersionInfo(dllPath);
      Logging.Default.Verbose($"IIS Runtime Support Module version is {versionInfo.FileVersion}");

      // Only the major part is compared. For example, a file major part of 18 gives 8, which
      // passes for runtime major 8 and fails for 9.
      var correctedModuleMajorVersion = (versionInfo.FileMajorPart - 10);
      var moduleUpToDate = correctedModuleMajorVersion >= runtimeVersion.Major;
      Logging.Default.Verbose($"IIS Runtime Support Module is {(moduleUpToDate ? "up to date" : "not up to date")}. Corrected IIS Runtime Support Module Major Version: {correctedModuleMajorVersion}, Runtime Major Version: {runtimeVersion.Major}");
      return moduleUpToDate;
    }
  }
  
  public class IISRuntimeSupportModuleInfo
  {
    public bool ShouldBeInstalled { get; set; }
    public string RuntimeToCheck { get; set; }
  }
}
