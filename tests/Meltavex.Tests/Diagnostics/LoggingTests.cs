using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using InstrumentationStore;
using Meltavex.Instrumentation;
using Serilog;
using Xunit;

namespace Meltavex.Tests.Diagnostics
{
    public class LoggingTests
    {
        /// <summary> A Logging on the code's own BasicInstrumentationManager whose event store hands each event to the list. </summary>
        static Logging Capture(List<Event> events)
        {
            var manager = new BasicInstrumentationManager();
            ((BasicStore<Event, EventFilter>)manager.EventStore).CustomItemHandler = events.Add;
            return new Logging(manager);
        }

        // Logging.Default, set up as the programs set it up (Serilog file sink, then ConfigureForUtilities), writes
        // each event with its details and context through SerilogWriter into the file.
        [Fact]
        public void DefaultLoggingReachesSerilogFileWithContext()
        {
            var (oldDefault, oldLogger) = (Logging.Default, Log.Logger);
            var file = Path.GetTempFileName();
            try
            {
                Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.File(file).CreateLogger();
                LoggingConfigurator.ConfigureForUtilities();
                Logging.Default.Notify("Backup {started}", "nightly run", new Logging.Context("Volume", "D:"));
                Logging.Default.Error("Backup failed", new InvalidOperationException("disk full"));
                Log.CloseAndFlush();
                var lines = File.ReadAllLines(file);
                Assert.Contains("[INF] Backup {started} nightly run Volume=D:; ", lines[0]);
                Assert.DoesNotContain(Environment.MachineName, lines[0]);
                Assert.Contains("[ERR] Backup failed disk full", lines[1]);
            }
            finally
            {
                Logging.Default = oldDefault;
                Log.Logger = oldLogger;
                File.Delete(file);
            }
        }

        // Events carry the machine ID from the registry (not dropped) and the activity that encloses them.
        [Fact]
        public void EventsCarryMachineIdAndActivity()
        {
            var events = new List<Event>();
            var logging = Capture(events);
            using (new Activity("Import", logging))
                logging.Warning("slow volume");

            Assert.Equal(new[] { "Start", "Warning", "Stop" }, events.Select(e => e.Severity));
            var warning = events[1];
            Assert.StartsWith("S-1-5-21-", warning.MachineID);
            Assert.Equal("Import", warning.Categories);
            Assert.Equal(events[0].Activity, warning.Activity);
            Assert.NotNull(warning.Activity);
        }

        // Only Critical becomes a Critical event; the severity's number is the priority.
        [Theory]
        [InlineData(ErrorSeverity.Critical, "Critical")]
        [InlineData(ErrorSeverity.Severe, "Error")]
        [InlineData(ErrorSeverity.Minor, "Error")]
        public void ErrorSeverityMapsToEventSeverityAndPriority(ErrorSeverity severity, string expected)
        {
            var events = new List<Event>();
            Capture(events).Error("failure", severity, new Exception("cause"));
            Assert.Equal(expected, events.Single().Severity);
            Assert.Equal((int)severity, events.Single().Priority);
            Assert.Equal("cause" + Environment.NewLine, events.Single().Details);
        }

        // Context pairs: repeated keys get numeric suffixes, and ToString/FromString round-trip plain pairs.
        [Fact]
        public void ContextRulesHold()
        {
            var context = Logging.Context.FromArgs("id", 1, "id", 2, "id", null, "tail");
            Assert.Equal(new[] { "id", "id_1", "id_2", "tail" }, context.Keys);
            Assert.Equal("", context["id_2"]);
            var back = Logging.Context.FromString(new Logging.Context(new[] { "a", "b" }, new[] { "1" }).ToString());
            Assert.Equal("1", back["a"]);
            Assert.False(back.ContainsKey(" b"));
        }

        // Audits with several contexts keep every pair; a store failure is swallowed.
        [Fact]
        public void AuditMergesContextsAndStoreFailuresAreSwallowed()
        {
            var audits = new List<Audit>();
            var manager = new BasicInstrumentationManager();
            ((BasicStore<Audit, AuditFilter>)manager.AuditStore).CustomItemHandler = audits.Add;
            new Logging(manager).Audit("Login", "ok", "alice", new Logging.Context("Role", "admin"), new Logging.Context("Role", "user"));
            Assert.Equal("Role=admin; Role_1=user; ", audits.Single().Context);
            Assert.StartsWith("S-1-5-21-", audits.Single().MachineID);

            var eventsOnly = new Logging(new InstrumentationManagerEventStoreOnly(new SerilogWriter()));
            eventsOnly.Audit("Login", "ok", "alice");
        }

        // Events, audits and statistics are uploaded over .NET Remoting to a store on 127.0.0.1; priority 6+ events stay local.
        [Fact]
        public void UploadsReachTheRemoteStore()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var store = StoreHost.Start(port);
            try
            {
                var manager = new BasicInstrumentationManager("127.0.0.1", port);
                var logging = new Logging(manager);
                logging.Notify("uploaded");
                logging.Verbose("kept local");
                logging.Audit("Login", "ok", "alice");
                logging.Statistic("Meltavex.Tests", new[] { new Statistic.StatisticProperty("Count", 3L) });
                manager.Dispose();

                Assert.Equal("uploaded", store.Events.Items.Single().Message);
                Assert.Equal("alice", store.Audits.Items.Single().UserName);
                Assert.Equal(3L, store.Statistics.Items.Single().GetProperties().Single().GetValue());
            }
            finally
            {
                store.Stop();
                File.Delete(Path.Combine(Path.GetTempPath(), "localhost:" + port)); // the IPC channel's socket on Mono
            }
        }
    }
}
