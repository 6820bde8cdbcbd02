using System.Net.Sockets;
using Meltavex.Common.Remoting;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Test connection to a resource.
    /// </summary>
    public interface IConnectPointTester
    {
        /// <summary>
        /// Checks that the connect point can be reached.
        /// </summary>
        void Test(ConnectPoint connectPoint);
    }
}
