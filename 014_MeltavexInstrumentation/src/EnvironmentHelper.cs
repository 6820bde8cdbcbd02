namespace Meltavex.Instrumentation
{
using System;
using System.ComponentModel;
using System.Diagnostics;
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
    /// The dotnet host lists them ("&lt;runtimeName&gt; &lt;version&gt; [&lt;folder&gt;]" per line, on Windows and elsewhere);
    /// the host is the one in DOTNET_ROOT when set, else the one on the PATH.
    /// </summary>
    public static Version DotNetVersion(string runtimeName)
    {
        var host = Path.Combine(Environment.GetEnvironmentVariable("DOTNET_ROOT") ?? string.Empty, "dotnet");
        string runtimes;
        try
        {
            using (var process = Process.Start(new ProcessStartInfo(host, "--list-runtimes") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
            {
                runtimes = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }
        catch (Win32Exception)
        {
            // No dotnet host: no runtime is installed.
            return null;
        }
        Version version = null;
        // Versions that are not plain versions (e.g. previews) are skipped.
        foreach (var line in runtimes.Split('\n'))
        {
            var parts = line.Split(' ');
            if (parts.Length > 1 && parts[0] == runtimeName && Version.TryParse(parts[1], out var lineVersion) && (version == null || lineVersion > version))
                version = lineVersion;
        }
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
