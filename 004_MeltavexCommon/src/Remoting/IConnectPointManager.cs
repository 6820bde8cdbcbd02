/*
 * Declares the connect point manager contract: starting all or named products, checking for
 * points, getting the preferred point in throwing and Try forms, listing points, and freezing
 * them. Each query also has an overload without a product name.
 */
namespace Meltavex.Common.Remoting
{
    using Meltavex.Common.Configuration;
    using Meltavex.Common.Configuration.ConnectPoints;
    using Meltavex.Remote.Client;

    public interface IConnectPointManager
    {
        bool TestingConnectPotints { get; }
        void Start();
        void Start(params string[] productNames);

        bool ContainsConnectPoints();
        bool ContainsConnectPoints(string productName);

        ConnectPoint GetPreferredConnectPoint();
        ConnectPoint GetPreferredConnectPoint(string productName);

        bool TryGetPreferredConnectPoint(out ConnectPoint connectPoint);
        bool TryGetPreferredConnectPoint(string productName, out ConnectPoint connectPoint);
        ConnectPoint[] GetConnectPoints();
        ConnectPoint[] GetConnectPoints(string productName);

        void FreezeConnectPoints();
    }
}
