using System;
using System.Linq;
using System.Threading;
using Meltavex.Diagnostics;
using Meltavex.Diagnostics.Interfaces;
using Meltavex.Diagnostics.Remoting.Json;
using Xunit;

namespace Meltavex.Tests.Diagnostics
{
    public class DiagnosticsHostTests
    {
        class FailingTest : ISelfTest
        {
            public void RunTest() { throw new InvalidOperationException("self test failed"); }
        }

        static IDiagnosticsHost NewHost()
        {
            IDiagnosticsHost host = new DiagnosticsHost();
            host.Register(new AdHocDataProvider("Db/Pool", "Size", "pool size", InformationCost.Trivial, () => new DiagnosticValue(42L)));
            host.Register(new AdHocDataProvider("Db/Pool", "Broken", "throws", InformationCost.Expensive, () => throw new InvalidOperationException("no pool")));
            using (new FeatureMetricHelper("Export", host))
                Thread.Sleep(30);
            return host;
        }

        // Registered values, operation timing, self tests and identification, read back from the host.
        [Fact]
        public void HostReportsValuesTimingsSelfTestsAndIdentification()
        {
            var host = NewHost();

            var states = host.GetAdHocStates(new AdHocStateFilter { PathFilter = "Db" }).ToDictionary(s => s.FullName);
            Assert.Equal(42L, states["Db/Pool:Size"].Value);
            Assert.True(states["Db/Pool:Broken"].Error);
            Assert.Contains("no pool", states["Db/Pool:Broken"].ErrorDescription);

            var detail = host.GetOperationDetails(new OperationFilter { Category = OperationDetail.StandardCategories.FeatureUsage }).Single();
            Assert.Equal(1, detail.TotalCompletedOperations);
            Assert.InRange(detail.AverageDuration, TimeSpan.FromMilliseconds(25), TimeSpan.FromSeconds(5));

            host.RunSelfTests();
            host.Register(new FailingTest());
            Assert.Throws<InvalidOperationException>(() => host.RunSelfTests());

            DiagnosticsHost.ApplicationIdentification = new ApplicationIdentification { ProductName = "Meltavex Tests" };
            var id = host.GetIdentification();
            Assert.Equal("Meltavex Tests", id.ProductName);
            Assert.Equal(typeof(DiagnosticsHost).Assembly.GetName().Version, id.DiagnosticsVersion);
        }

        // One helper that runs two operations times the second from zero.
        [Fact]
        public void RepeatedOperationIsTimedFromZero()
        {
            IDiagnosticsHost host = new DiagnosticsHost();
            var source = new OperationStateSource("Twice", "Tests");
            host.Register(source);
            TimeSpan Total() => host.GetOperationDetails(new OperationFilter { Category = "Tests" }).Single().TotalDuration;
            var helper = new OperationStateHelper(source, false);
            helper.BeginOperation();
            Thread.Sleep(50);
            helper.EndOperation();
            var first = Total();
            helper.BeginOperation();
            helper.EndOperation();
            Assert.InRange(Total() - first, TimeSpan.Zero, TimeSpan.FromTicks(first.Ticks / 2));
        }

        // Name matches whole ignoring case, the path is a case-sensitive prefix, MaxCost is inclusive.
        [Theory]
        [InlineData(null, "Db", null, 2)]
        [InlineData("size", null, null, 1)]
        [InlineData(null, "db", null, 0)]
        [InlineData(null, "Db/Pool", InformationCost.Inexpensive, 1)]
        [InlineData(null, null, InformationCost.Expensive, 2)]
        public void AdHocFilterSelectsProviders(string name, string path, InformationCost? maxCost, int expected)
        {
            var host = NewHost();
            Assert.Equal(expected, host.GetAdHocProperties(new AdHocStateFilter { Name = name, PathFilter = path, MaxCost = maxCost }).Length);
        }

        // Typed values survive encoding, and the JSON adapter and client carry the host's answers unchanged.
        [Fact]
        public void ValuesAndHostRoundTripThroughJson()
        {
            var now = DateTime.UtcNow;
            object[] values = { 42L, 1.5e-7, "text", TimeSpan.FromMinutes(90), now };
            foreach (var value in values)
            {
                var encoded = value is DateTime d ? new DiagnosticValue(d) : value is long l ? new DiagnosticValue(l)
                    : value is double f ? new DiagnosticValue(f) : value is TimeSpan t ? new DiagnosticValue(t) : new DiagnosticValue((string)value);
                Assert.Equal(value, DiagnosticValue.FromEncodedValue(encoded.EncodedValue).Value);
            }

            var host = NewHost();
            host.Register(new FailingTest());
            DiagnosticsHost.ApplicationIdentification = new ApplicationIdentification { ProductName = "Json Tests" };
            IDiagnostics client = new RemoteDiagnostics(new DiagnosticsToJsonHelper(host));

            var states = client.GetAdHocStates(new AdHocStateFilter { PathFilter = "Db" }).ToDictionary(s => s.FullName);
            Assert.Equal(42L, states["Db/Pool:Size"].Value);
            Assert.True(states["Db/Pool:Broken"].Error);
            Assert.Equal(42L, client.GetAdHocState(new AdHocStateInfo { Path = "Db/Pool", Name = "Size" }).Value);
            Assert.Equal("Export", client.GetOperationDetails(new OperationFilter { Category = "Feature Usage" }).Single().Name);
            Assert.Equal("Json Tests", client.GetIdentification().ProductName);
            var ex = Assert.Throws<Exception>(() => client.RunSelfTests());
            Assert.Contains("self test failed", (string)ex.Data["Detail"]);
        }

        // Unspecified DateTimes are refused except the Min/Max sentinels; unknown tags and bad payloads stay raw text.
        [Fact]
        public void EncoderRefusesUnspecifiedTimesAndKeepsUnreadableText()
        {
            Assert.Throws<NotSupportedException>(() => new DiagnosticValue(new DateTime(2024, 1, 5)));
            Assert.Equal(DateTime.MaxValue, DiagnosticValue.FromEncodedValue(new DiagnosticValue(DateTime.MaxValue).EncodedValue).Value);
            Assert.Equal("L\x02abc", ValueEncoder.DecodeValue("L\x02abc"));
            Assert.Equal("X\x02abc", ValueEncoder.DecodeValue("X\x02abc"));
        }
    }
}
