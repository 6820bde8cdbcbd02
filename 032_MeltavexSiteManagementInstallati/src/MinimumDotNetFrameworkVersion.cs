/*
 * Checks that the reported .NET Framework version is at least the requested one, reporting an
 * empty actual value when no version is found.
 */
using System;
using Meltavex.Common.Services.HealthMonitor.Monitors.Standard;

namespace Meltavex.SiteManagement.Installation
{
	public class MinimumDotNetFrameworkVersion : RequirementValidator
	{
    public const string Name = "Minimum .Net Framework Version";
		public override string RequirementName => Name;

		protected override bool IsValid(string argument, out string actualValue)
		{
			var infoMonitor = new SystemStatisticsMonitor();
#pragma warning disable 0618 // Type or member is obsolete
      var frameVer = SystemStatisticsMonitor.DotNetFrameworkVersion();
#pragma warning restore 0618 // Type or member is obsolete

      actualValue = (frameVer == null) ? string.Empty : frameVer.ToString();
      // A malformed argument throws here, and Validate wraps that in SystemRequirementException.
      var requestedVersion = new Version(argument);

			// A null framework version always fails the check.
			return (frameVer != null) && (frameVer >= requestedVersion);
		}

	}
}
