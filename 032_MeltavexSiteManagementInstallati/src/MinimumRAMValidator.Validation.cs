using System;
using Meltavex.Instrumentation;
using Microsoft.VisualBasic.Devices;

namespace Meltavex.SiteManagement.Installation
{
  public partial class MinimumRAMValidator
  {
    /// <summary>
    /// The argument is an amount of memory: a number with an optional unit letter of
    /// DiskSpaceUnits (B, K, M, G, T in multiples of 1024), such as "4G" or "4096M"; a plain
    /// number is in bytes. The actual value is the physical memory installed, e.g. "15.5G".
    /// </summary>
    protected override bool IsValid(string argument, out string actualValue)
    {
      // ComputerInfo reads the installed memory from the operating system on Windows and on Mono.
      ulong totalPhysicalMemory = new ComputerInfo().TotalPhysicalMemory;
      actualValue = DiskSpaceExtensions.ToUnitString(totalPhysicalMemory);

      // A malformed amount throws, which is reported as not verifiable rather than not met.
      var requiredBytes = ParseMemoryAmount(argument);

      return totalPhysicalMemory >= requiredBytes;
    }

    public static double ParseMemoryAmount(string argument)
    {
      var amount = argument.Trim();
      var unit = DiskSpaceUnits.B;
      if (amount.Length > 0 && char.IsLetter(amount[amount.Length - 1]))
      {
        unit = (DiskSpaceUnits)Enum.Parse(typeof(DiskSpaceUnits), amount.Substring(amount.Length - 1), true);
        amount = amount.Substring(0, amount.Length - 1);
      }

      return DiskSpaceExtensions.ConvertToBytes(double.Parse(amount, System.Globalization.CultureInfo.InvariantCulture), unit);
    }
  }
}
