using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Threading;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Remoting;
using Meltavex.Common.Services;
using Meltavex.Instrumentation;
using Xunit;

namespace Meltavex.Tests.Remoting
{
    public class NetRemotingTests
    {
        class MonitorNow : CommonProcessStatusMonitor
        {
            public MonitorNow(ICommonProcessStatusProvider provider) : base(provider) { }
            public void Run() => Process();
        }

        public class VersionService : MarshalByRefObject, IVersionData
        {
            public Version ReadVersion() => new Version(6, 8, 0, 1);
        }

        // A host prepared with the code's .NET Remoting helper (TCP and IPC server channels, whose static constructor
        // registers the client channels) serves a hosted type; the client reads its version over tcp://127.0.0.1. A server
        // that is down reads as version 0.0.
        [Fact]
        public void HostedObjectAnswersOverTcpAndAServerThatIsDownReadsAsZero()
        {
            int port = WcfHost.FreePort();
            var before = ChannelServices.RegisteredChannels;
            try
            {
                RemotingHelper.PrepareHost(port, false);
                RemotingHelper.HostObjectForRemoteAccess<VersionService>("NetRemotingVersion" + port);

                Assert.Equal(new Version(6, 8, 0, 1), RemotingHelper.ReadServerVersion("NetRemotingVersion" + port, "127.0.0.1", port));
                Assert.Equal(new Version(0, 0), RemotingHelper.ReadServerVersion("NetRemotingVersion" + port, "127.0.0.1", WcfHost.FreePort()));
            }
            finally
            {
                foreach (var channel in ChannelServices.RegisteredChannels.Except(before).OfType<IChannelReceiver>())
                    ChannelServices.UnregisterChannel(channel);
            }
        }

        // A process not deployed by ClickOnce finds no host information (on Mono, whose System.Deployment is empty, too).
        [Fact]
        public void ProcessNotDeployedByClickOnceFindsNoHostInfo()
        {
            Assert.False(Deployment.DetectHostInfo(out string sourceName, out string hostAddress, out ushort port));
            Assert.Equal((null, null, 0), (sourceName, hostAddress, (int)port));
        }

        // The heartbeat stamps the provider's status at once (the provider hands out copies, so only Set changes it).
        [Fact]
        public void HeartbeatStampsTheProvidersStatus()
        {
            ICommonProcessStatusProvider provider = new CommonProcessStatusProvider();
            var status = provider.GetCommonProcessStatus();
            Assert.Equal("Meltavex.Diagnostics", status.StatisticName);
            status.Heartbeat = new DateTime(2000, 1, 1);
            Assert.NotEqual(status.Heartbeat, provider.GetCommonProcessStatus().Heartbeat);
            provider.SetCommonProcessStatus(status);

            using (new CommonProcessStatusHeartbeat(provider))
                Assert.True(SpinWait.SpinUntil(() => provider.GetCommonProcessStatus().Heartbeat > DateTime.UtcNow.AddMinutes(-1), 5000));
        }

        // The monitor logs the last heartbeat as a statistic property "<process> - Heartbeat" (sortable time, no zone).
        [Fact]
        public void MonitorLogsTheHeartbeatAsAStatistic()
        {
            ICommonProcessStatusProvider provider = new CommonProcessStatusProvider();
            var status = provider.GetCommonProcessStatus();
            status.ProcessName = "InstallationManager";
            status.Heartbeat = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            provider.SetCommonProcessStatus(status);
            var statistics = new List<Statistic>();
            var manager = new BasicInstrumentationManager();
            var store = (BasicStore<Statistic, StatisticFilter>)manager.StatisticStore;
            store.CustomItemHandler = statistics.Add;
            var logging = Logging.Default;
            Logging.Default = new Logging(manager);
            try
            {
                new MonitorNow(provider).Run();
                // A store filtered to past values lets the new (current) statistic pass by.
                store.Filter = new StatisticFilter { IsCurrent = false };
                new MonitorNow(provider).Run();
            }
            finally
            {
                Logging.Default = logging;
            }

            var statistic = Assert.Single(statistics);
            Assert.Equal("Meltavex.Diagnostics", statistic.Name);
            var property = Assert.Single(statistic.GetProperties());
            Assert.Equal(("InstallationManager - Heartbeat", "2026-03-04T05:06:07"), (property.Name, property.GetValue()));
        }
    }
}
