using System;
using Meltavex.Common.Configuration;
using Meltavex.Common.Remoting;
using Xunit;
using ConnectPoint = Meltavex.Remote.Client.ConnectPoint;

namespace Meltavex.Tests.Configuration
{
    public class ConnectPointTests : IDisposable
    {
        private readonly string _product = "Cfg Tests " + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose() => ConfigurationDb.DeleteRegistryProduct(_product);

        private class DownTester : IConnectPointTester
        {
            public void Test(ConnectPoint connectPoint) => throw new ApplicationException($"{connectPoint.Port} is down");
        }

        // A point seeded from the product's registry hint is tested before use; when its test fails, no preferred point is
        // handed out and the failure says why.
        [Fact]
        public void HintedPoint_FailingItsTest_IsNotPreferred()
        {
            ConnectPointSettings.SetConnectPoint(_product, new ConnectPoint("127.0.0.1", 3999));
            ConnectPointManager.SetProductConnectionTester(_product, new DownTester());

            var error = Assert.ThrowsAny<Exception>(() => ConnectPointManager.GetPreferredConnectPoint(_product));
            Assert.Equal("3999 is down", error.GetBaseException().Message);
            Assert.False(ConnectPointManager.TryGetPreferredConnectPoint(_product, out var point));
            Assert.Equal(3999, Assert.Single(ConnectPointManager.GetConnectPoints(_product)).Port);
        }

        // The stored form of a point list reads back, and a malformed one is refused.
        [Fact]
        public void ConnectPointStrings_RoundTripOrAreRefused()
        {
            var text = ConnectPointManager.ConnectPointsToString(new[] { new ConnectPoint("a.example", 3999), new ConnectPoint("10.0.0.2", 5432) });
            var points = ConnectPointManager.StringToConnectPoints(text);
            Assert.Equal(new[] { ("a.example", 3999), ("10.0.0.2", 5432) }, Array.ConvertAll(points, p => (p.Address, p.Port)));
            Assert.Empty(ConnectPointManager.StringToConnectPoints(null));
            Assert.Throws<ArgumentException>(() => ConnectPointManager.StringToConnectPoints("a.example"));
        }
    }
}
