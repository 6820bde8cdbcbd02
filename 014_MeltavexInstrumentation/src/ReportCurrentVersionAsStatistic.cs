namespace Meltavex.Instrumentation
{
    
using System;
using System.Threading;
using System.Diagnostics;
using Meltavex.Common.Configuration;
using Meltavex.BackgroundJobs;

/// <summary>
/// This background job posts the installed product version as a statistic once a day and retries
/// after 15 minutes when posting fails.
/// </summary>
public class ReportCurrentVersionAsStatistic : IBackgroundJob
{
    ThreadPriority IBackgroundJob.ThreadPriority { get { return ThreadPriority.BelowNormal; } }

    string IBackgroundJob.FriendlyName { get { return "ReportVersionAsStatistic"; } }

    void IBackgroundJob.Run(System.Threading.WaitHandle quit)
    {
        // let the system get ready.
        if (quit.WaitOne(TimeSpan.FromSeconds(90))) return;

        // This starting value is always replaced inside the loop before it is used as a wait.
        var wait = TimeSpan.FromHours(12);
        do
        {
            try
            {
                // The property name is the product name and its value is the product version, so
                // each product reports under the group "Meltavex.Products".
                var siteStatistics = new Statistic("Meltavex.Products", true);
                siteStatistics.AddProperty(new Statistic.StatisticProperty(Settings.ProductName, Settings.FileVersionInfo.ProductVersion));
                Logging.Default.Statistic(siteStatistics);

                // this statistic is considered permanent, so set it to refresh once a day
                wait = TimeSpan.FromDays(1);
            }
            catch (Exception e)
            {
                // in case of an error retry sooner
                Logging.Default.Verbose("Unable to report product statistic at this time.", e);
                // Any exception makes the next attempt come after 15 minutes. The loop itself
                // keeps running until quit is signalled.
                wait = TimeSpan.FromMinutes(15);
            }
        }
        while (!quit.WaitOne(wait));
    }
}

}
