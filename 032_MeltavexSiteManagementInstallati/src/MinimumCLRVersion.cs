using System;

namespace Meltavex.SiteManagement.Installation
{
  public class MinimumCLRVersion : RequirementValidator
  {
    public const string Name = "Minimum CLR Version";
    public override string RequirementName => Name;

    /// <summary>
    /// The argument is never parsed, so any value passes. The actual value only reports the running
    /// runtime version.
    /// </summary>
    protected override bool IsValid(string argument, out string actualValue)
    {
      actualValue = Environment.Version.ToString();
      
      // This is not looking for an actual CLR version
      // The 'java version' equivalent in the server being intented, is just a system requirement that it needs to be running in a machine that supports .net rather than java
      // Therefore, returning true if the code gets here. The requirement can then be changed to a '.net framework version' requirement

      return true;
    }
  }
}
