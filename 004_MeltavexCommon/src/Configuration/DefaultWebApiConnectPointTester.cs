/*
 * Connect point tester whose Test returns without checking anything, so every point passes.
 */
namespace Meltavex.Common.Configuration
{
    using Meltavex.Remote.Client;

    public class DefaultWebApiConnectPointTester : IConnectPointTester
    {
        public void Test(ConnectPoint connectPoint)
        {
        }
    }
}
