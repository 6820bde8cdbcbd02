/*
 * Supplies the "Minimum Physical Memory" name by which this partial validator is registered.
 */
using System;
using System.Management;

namespace Meltavex.SiteManagement.Installation
{
  public partial class MinimumRAMValidator : RequirementValidator
  {
    public const string Name = "Minimum Physical Memory";
    public override string RequirementName => Name;
  }
}
