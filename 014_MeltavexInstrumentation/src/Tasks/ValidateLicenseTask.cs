/*
 * A RetryTask named "Validate License" that calls License.Current.Validate and, through
 * TaskManager, is retried every 30 seconds while that throws.
 */
using Meltavex.Common.Configuration;

namespace Meltavex.Instrumentation.Tasks
{
	public class ValidateLicenseTask : RetryTask
	{
		public ValidateLicenseTask()
		{
            RetryInterval = System.TimeSpan.FromSeconds(30);
			Description = "Validate License";
            TaskMethod = ValidateLicense;
		}

        private void ValidateLicense()
        {
            License.Current.Validate();
        }
	}
}
