/*
 * Compares the IIS version in the machine's InetStp registry key with the requested minimum,
 * failing when the key is absent.
 */
using System;
using Microsoft.Win32;

namespace Meltavex.SiteManagement.Installation
{
  public class MinimumIISVersion : RequirementValidator
  {
    public const string Name = "Minimum IIS Version";
    public override string RequirementName => Name;

    protected override bool IsValid(string argument, out string actualValue)
    {
      var version = new Version(argument);
      actualValue = null;
      
      var registryKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\InetStp", false);
      if (registryKey == null)
      {
        // Server doesn't have IIS installed
        return false;
      }
      
      // The values are unboxed as int, so a missing value throws; Validate reports that as an
      // unverifiable requirement.
      int majorVersion = (int)registryKey.GetValue("MajorVersion");
      int minorVersion = (int)registryKey.GetValue("MinorVersion");
      var iisVersion = new Version(majorVersion, minorVersion, 0, 0);
      actualValue = iisVersion.ToString();
      return (iisVersion >= version);
    }
  }
}
