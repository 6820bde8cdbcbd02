/*
 * A retry task whose check fails until this machine is isolated or is the active server. It
 * retries every 30 seconds, with the notification interval set to 6 hours.
 */
using System;
using Meltavex.Instrumentation.Tasks;
namespace Meltavex.Security
{
	public class VerifyActiveServerTask : RetryTask
	{
		public VerifyActiveServerTask()
		{
			base.RetryInterval = TimeSpan.FromSeconds(30.0);
			base.NotificationInterval = TimeSpan.FromHours(6.0);
			base.Description = "Verify Active Server";
			base.TaskMethod = VerifyActiveServer;
		}

		private void VerifyActiveServer()
		{
			if (!ProductDataProvider.Current.IsIsolated() && !ProductDataProvider.Current.IsActiveServer())
			{
				// The message names the server that currently holds the active role.
				throw new InvalidOperationException($"'{Environment.MachineName}' is not the active '{ProductDataProvider.ProductName}' server ('{ProductDataProvider.Current.GetActiveServer()}' is).");
			}
		}
	}
}
