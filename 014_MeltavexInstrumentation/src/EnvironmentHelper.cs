namespace Meltavex.Instrumentation
{
using System;
using System.IO;
using Meltavex.Common.Services.HealthMonitor.Monitors.Standard;

public class EnvironmentHelper
{
    static string _machineName;

    /// <summary> Gets a long network-visible version of the local machine name. Many applications truncate these names at 15 chars for historical reasons. This method fixes this. </summary>
    public static string LongMachineName
    {
        get
        {
            if (_machineName == null)
            {
                var name = Environment.MachineName;
                // A name exactly 15 characters long may be a truncated NetBIOS name, so the DNS
                // host name is used instead, in upper case.
                if (name.Length == 15)
                    name = System.Net.Dns.GetHostName().ToUpper();
                // The first result is cached for the life of the process.
                _machineName = name;
            }
            return _machineName;
        }
    }

    /// <summary>
    /// Gets the highest installed version of a .NET (Core) shared runtime, such as "Microsoft.NETCore.App",
    /// "Microsoft.WindowsDesktop.App" or "Microsoft.AspNetCore.App", or <c>null</c> when none is installed.
    /// The runtimes are the version-named folders under &lt;dotnet root&gt;\shared\&lt;runtimeName&gt;; the root is
    /// DOTNET_ROOT when set, else the dotnet folder under Program Files.
    /// </summary>
    public static Version DotNetVersion(string runtimeName)
    {
        var dotNetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (string.IsNullOrEmpty(dotNetRoot))
            dotNetRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");
        var runtimeFolder = Path.Combine(dotNetRoot, "shared", runtimeName);
        if (!Directory.Exists(runtimeFolder))
            return null;
        Version version = null;
        // Folders whose names are not plain versions (e.g. previews) are skipped.
        foreach (var folder in Directory.GetDirectories(runtimeFolder))
            if (Version.TryParse(Path.GetFileName(folder), out var folderVersion) && (version == null || folderVersion > version))
                version = folderVersion;
        return version;
    }

    /// <summary>
    /// Gets the latest version number for the Microsoft .NET Framework that is installed on the machine.
    /// </summary>
    public static Version DotNetFrameworkVersion()
    {
        return SystemStatisticsMonitor.DotNetFrameworkVersion();
    }
}

}
