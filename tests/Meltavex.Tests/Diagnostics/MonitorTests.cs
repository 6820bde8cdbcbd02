using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Meltavex.BackgroundJobs;
using Meltavex.Common.Configuration;
using Meltavex.Common.Services.HealthMonitor.Monitors.Standard;
using Meltavex.Diagnostics;
using Meltavex.Diagnostics.Interfaces;
using Meltavex.Diagnostics.Service.Support;
using Meltavex.Diagnostics.Service.Support.SelfTests;
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Meltavex.Tests.Diagnostics
{
    public class MonitorTests
    {
        class CountingJob : BackgroundJobBase
        {
            public CountingJob(string name) : base(name) { Interval = TimeSpan.FromHours(1); }
            public override bool TryAction(WaitHandle quitHandle) { return true; }
        }

        static object Value(IDiagnosticsHost host, string path, string name) => host.GetAdHocState(new AdHocStateInfo { Path = path, Name = name })?.Value;

        // Start-up tasks, background jobs, the service state and restart requests, published through the host.
        [Fact]
        public void StandardMonitorsPublishThroughTheHost()
        {
            IDiagnosticsHost host = new DiagnosticsHost();
            var tasks = new TaskManager(new[] { new RetryTask(() => { }, "Load", TimeSpan.Zero), new RetryTask(() => { }, "Connect", TimeSpan.Zero) }, false);
            host.MonitorStartupTasks(tasks);
            Assert.Equal("Unknown", Value(host, "Start Up Tasks", "Current State"));
            tasks.Run();
            Assert.Equal("Complete", Value(host, "Start Up Tasks", "Current State"));
            Assert.Equal("Load, Connect", Value(host, "Start Up Tasks", "Tasks"));
            Assert.Equal("Connect", Value(host, "Start Up Tasks", "Last Task Completed"));

            var jobs = new BackgroundJobManager();
            var job = new CountingJob("Counter");
            jobs.AddJob(job);
            host.MonitorBackgroundJobs(jobs);
            jobs.Start();
            Assert.True(SpinWait.SpinUntil(() => job.RunCount == 1 && !job.TryingAction, 5000));
            var state = host.GetJobState("Counter");
            Assert.Equal(1, state.TotalCalls);
            Assert.Equal(job.LastRunEndTimeUtc + job.Interval, state.NextActionUtc);
            Assert.StartsWith("Idle : ", (string)Value(host, "Background Tasks", "Counter Activity"));
            jobs.Stop(TimeSpan.FromSeconds(5));

            host.SetServiceState(ServiceState.Running);
            Assert.Equal("Running", Value(host, "Service", "Current State"));

            host.EnableFileBasedRestartsViaSelfTests();
            var restartFile = Settings.RepresentativeAssembly.Location + ".RestartRequest";
            File.WriteAllText(restartFile, "");
            Assert.Throws<Exception>(() => host.RunSelfTests());
            Assert.False(File.Exists(restartFile));
            host.RunSelfTests();
        }

        // The remoting self test reads the category RemotingDiagnosticsHelper writes: failing calls fail it.
        [Fact]
        public void RemotingSelfTestFailsOnlyWhenRecentCallsFail()
        {
            var contract = "IRemote" + Guid.NewGuid().ToString("N");
            using (var call = new RemotingDiagnosticsHelper(contract, "Read"))
                call.Error = new TimeoutException();
            Assert.Throws<Exception>(() => new RemotingConnectionTest().RunTest());
            using (new RemotingDiagnosticsHelper(contract, "Read")) { }
            new RemotingConnectionTest().RunTest();
        }

        class StartFails : MonitorBase
        {
            public override string FriendlyName => "Start fails";
            public override void Start() { throw new InvalidOperationException(); }
            public override void Stop() { Stopped = true; }
            public bool Stopped;
        }

        class Ticking : IntervalBasedMonitor
        {
            public Ticking() : base(false) { }
            public override string FriendlyName => "Ticking";
            protected override void Process() { }
        }

        // A monitor that cannot start is stopped and removed; the others start, and an interval monitor refuses a second start.
        [Fact]
        public void MonitorManagerDropsMonitorsThatCannotStart()
        {
            var manager = new MonitorManager();
            var failing = new StartFails();
            var ticking = new Ticking();
            manager.Add(new MonitorBase[] { failing, ticking });
            manager.Start();
            Assert.True(failing.Stopped);
            Assert.Throws<InvalidOperationException>(() => ticking.Start());
            failing.Stopped = false;
            manager.RemoveAll(true);
            Assert.False(failing.Stopped);
        }

        // Machine and security statistics from what Mono offers (WMI parts are Windows host calls).
        [Fact]
        public void SystemStatisticsHoldWhatMonoOffers()
        {
            var machine = SystemStatisticsMonitor.GetMachineStatistics().GetProperties().ToDictionary(p => p.Name, p => p.GetValue());
            Assert.Equal((long)Environment.ProcessorCount, machine["Processor Count"]);
            Assert.Equal(Environment.Version.ToString(), machine["CLR version"]);
            Assert.Contains("IP Address [1]", machine.Keys);

            var security = SystemStatisticsMonitor.GetSecurityStatistics().GetProperties().Select(p => p.Name).ToArray();
            Assert.Contains(security, n => n.StartsWith("RSA - Max Key Size"));
            Assert.Contains(security, n => n.StartsWith("AES - Max Key Size"));
        }

        // The .NET Framework version is the highest "Version" under the NDP key, one level deeper where a key has none;
        // without the key (as on Mono) nothing is installed.
        [Fact]
        public void DotNetFrameworkVersionReadsTheNdpKey()
        {
            const string setup = @"Software\Microsoft\Net Framework Setup";
            Assert.Null(Registry.LocalMachine.OpenSubKey(setup));
            Assert.Null(SystemStatisticsMonitor.DotNetFrameworkVersion());
            var created = new[] { @"Software\Microsoft", setup }.First(k => Registry.LocalMachine.OpenSubKey(k) == null);
            try
            {
                Registry.LocalMachine.CreateSubKey(setup + @"\NDP\v3.5").SetValue("Version", "3.5.30729.4926");
                Registry.LocalMachine.CreateSubKey(setup + @"\NDP\v4\Full").SetValue("Version", "4.8.04084");
                Assert.Equal(new Version(4, 8, 4084), SystemStatisticsMonitor.DotNetFrameworkVersion());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(created);
            }
        }

        static readonly DateTime Now = DateTime.Now;

        static StatisticInfo FreeSpace(string volume, string value, int daysAgo)
        {
            var when = Now.AddDays(-daysAgo);
            return new StatisticInfo { PropertyName = volume + " - AvailableFreeSpace", EncodedPropertyValue = StatisticValueEncoder.EncodeValue(value), Created = when, Updated = when };
        }

        // Free space falling 1G a day on a standard volume (2G kept back) runs out in the remaining days.
        [Fact]
        public void DiskSpacePredictorForecastsExhaustion()
        {
            var stats = Enumerable.Range(0, 5).Select(i => FreeSpace("D:\\", (12 + i).ToString(CultureInfo.CurrentCulture) + "G", i)).ToArray();
            var evaluation = new DiskSpacePredictor(new[] { new VolumeInfo("D:\\", false) }, stats).GetPrediction(TimeSpan.FromDays(7));
            Assert.Equal(TimeSpan.FromDays(10), evaluation.DiskSpaceTimeRemaining);
            Assert.Throws<NotSupportedException>(() => new DiskSpacePredictor(new[] { new VolumeInfo("D:\\", false), new VolumeInfo("D:\\", true) }, stats));
        }

        // The statistic text the system monitor writes parses back to the same bytes, with or without a unit letter.
        [Theory]
        [InlineData(0L)]
        [InlineData(9999L)]
        [InlineData(20000L)]
        [InlineData(12000000L)]
        [InlineData(50000000000L)]
        [InlineData(300000000000000L)]
        public void DiskSpaceUnitsParseWhatTheMonitorWrites(long bytes)
        {
            var text = SystemStatisticsMonitor.FormatNumberTo4DigitsMaxWithUnitChar(bytes);
            var parsed = new DiskSpaceVolumeStat("C:\\ - AvailableFreeSpace", text);
            Assert.Equal("C:\\", parsed.Volume);
            Assert.InRange(parsed.DiskSpace.Bytes, bytes * 0.99, bytes * 1.01);
        }
    }
}
