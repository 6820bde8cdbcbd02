/*
 * A retry task whose check passes only when this machine is neither isolated nor active, that is,
 * a backup. It retries every 30 seconds, with the notification interval set to 10 days.
 */
using System;
using Meltavex.Instrumentation.Tasks;
namespace Meltavex.Security
{
	public class VerifyBackupServerTask : RetryTask
	{
		public VerifyBackupServerTask()
		{
			base.RetryInterval = TimeSpan.FromSeconds(30.0);
			base.NotificationInterval = TimeSpan.FromDays(10.0);
			base.Description = "Verify Backup Server";
			base.TaskMethod = VerifyBackupServer;
		}

		private void VerifyBackupServer()
		{
			if (ProductDataProvider.Current.IsIsolated() || ProductDataProvider.Current.IsActiveServer())
			{
				throw new InvalidOperationException($"'{Environment.MachineName}' is not a backup '{ProductDataProvider.ProductName}' server.");
			}
		}
	}
}
