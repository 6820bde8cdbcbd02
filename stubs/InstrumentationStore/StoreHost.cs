// Stand-in for the remote instrumentation store's host: publishes the three stores under the names
// 014 BasicStore asks for (typeof(Item).Name + "Service") with Meltavex.Common.Remoting.RemotingHelper.
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Meltavex.Common.Remoting;
using Meltavex.Instrumentation;

namespace InstrumentationStore
{
    public class StoreHost
    {
        public readonly ItemStore<Event, EventFilter> Events = new ItemStore<Event, EventFilter>();
        public readonly ItemStore<Audit, AuditFilter> Audits = new ItemStore<Audit, AuditFilter>();
        public readonly ItemStore<Statistic, StatisticFilter> Statistics = new ItemStore<Statistic, StatisticFilter>();

        /// <summary>
        /// Opens the TCP channel on the port (remote connections refused, so only 127.0.0.1 reaches it) and
        /// publishes the three stores.
        /// </summary>
        public static StoreHost Start(int port)
        {
            RemotingHelper.PrepareHost(port, false);
            var host = new StoreHost();
            RemotingHelper.HostObjectForRemoteAccess(host.Events, "EventService");
            RemotingHelper.HostObjectForRemoteAccess(host.Audits, "AuditService");
            RemotingHelper.HostObjectForRemoteAccess(host.Statistics, "StatisticService");
            host._port = port;
            return host;
        }

        private int _port;

        /// <summary> Withdraws the stores and closes the channels PrepareHost opened for the port. </summary>
        public void Stop()
        {
            RemotingServices.Disconnect(Events);
            RemotingServices.Disconnect(Audits);
            RemotingServices.Disconnect(Statistics);
            foreach (var name in new[] { "MeltavexTcpServerChannel" + _port, "MeltavexIpcServerChannel" + _port, "unix" }) // "unix": Mono's name for every IPC server channel
            {
                var channel = ChannelServices.GetChannel(name);
                if (channel != null)
                    ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}
