/*
 * Periodically logs a "Meltavex.Products" statistic with the active server, this server's role and
 * the product version, driven by a single static timer. Start schedules the first run one minute
 * later and then every 12 hours. Each run first probes site management. A failed probe or a failed
 * report reschedules the timer to 15 minutes, and a successful report restores the 12-hour
 * interval.
 */
using System;
using System.Threading;
using Meltavex.Instrumentation;
using Meltavex.Remote.Client;
namespace Meltavex.Security
{
	public static class ServerStatusMonitor
	{
		private static readonly TimeSpan _defaultInterval = TimeSpan.FromHours(12.0);

		private static readonly TimeSpan _retryInterval = TimeSpan.FromMinutes(15.0);

		private static Timer _Timer;

		public static void Start()
		{
			// Start works once. Stop disposes the timer without clearing the field, so calling
			// Start after Stop also throws.
			if (_Timer != null)
			{
				throw new InvalidOperationException("This monitor is already started.");
			}
			_Timer = new Timer(OnReportStatus, null, TimeSpan.FromMinutes(1.0), _defaultInterval);
		}

		public static void Stop()
		{
			if (_Timer != null)
			{
				_Timer.Dispose();
			}
		}

		private static void OnReportStatus(object state)
		{
			Logging.Default.Verbose("Trying to report the latest Meltavex.Products statistics.");
			try
			{
				TestIsSiteManagementReady();
			}
			catch
			{
				ChangeTimerIntervalAfterRun(_retryInterval);
				Logging.Default.Warning($"Unable to report the latest Meltavex.Products statistics because SiteServer is unreachable. Will retry in {_retryInterval.TotalMinutes} minutes");
				return;
			}
			try
			{
				Statistic statistic = new Statistic("Meltavex.Products", throwIfDuplicate: true);
				statistic.AddProperty(new Statistic.StatisticProperty($"{Meltavex.Common.Configuration.Settings.ProductName} Active Server", ProductDataProvider.Current.GetActiveServer()));
				// Isolated is tested before active here, so an isolated server reports "Isolated"
				// even if it also reports active.
				string value = (ProductDataProvider.Current.IsIsolated() ? "Isolated" : (ProductDataProvider.Current.IsActiveServer() ? "Active" : "Backup"));
				statistic.AddProperty(new Statistic.StatisticProperty($"{Meltavex.Common.Configuration.Settings.ProductName} Status", value));
				statistic.AddProperty(new Statistic.StatisticProperty(Meltavex.Common.Configuration.Settings.ProductName, Meltavex.Common.Configuration.Settings.ProductVersion.ToString()));
				Logging.Default.Statistic(statistic);
				ChangeTimerIntervalAfterRun(_defaultInterval);
				Logging.Default.Verbose("The latest Meltavex.Products statistics has been reported.");
			}
			catch (Exception exception)
			{
				ChangeTimerIntervalAfterRun(_retryInterval);
				Logging.Default.Error("Unable to report the latest server Meltavex.Products statistics.", exception, "OnReportStatus");
			}
		}

		private static void TestIsSiteManagementReady()
		{
			// The probe runs only when secure files are enabled. An empty connect-point array
			// throws, which the caller treats as unreachable.
			if (Meltavex.Common.Configuration.SecureFileLoader.SecureFiles)
			{
				Meltavex.Remote.Client.ConnectPoint[] connectPoints = Meltavex.Common.Remoting.ConnectPointManager.GetConnectPoints("Site Management");
				RemotingHelper.GetRemoteObject<IProductData>(ServiceNames.SiteManagement.ToString(), connectPoints[0]).IsActiveServer();
			}
			else
			{
				Logging.Default.Verbose("Not using secure files. Skipping check for site management service.");
			}
		}

		private static void ChangeTimerIntervalAfterRun(TimeSpan newInterval)
		{
			// Resets both due time and period, so the next run waits the full new interval from
			// now.
			_Timer.Change(newInterval, newInterval);
		}
	}
}
