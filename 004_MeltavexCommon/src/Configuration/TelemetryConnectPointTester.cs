/*
 * Tester whose Test does nothing, so each point passes at once.
 */
namespace Meltavex.Common.Configuration
{
	using Meltavex.Remote.Client;

	public class TelemetryConnectPointTester : IConnectPointTester
	{
		public void Test(ConnectPoint connectPoint)
		{
		}
	}
}
