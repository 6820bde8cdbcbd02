/*
 * Converts between ConnectPoint and ConnectPointConfiguration.ConnectPointInfo in both directions,
 * copying only Address and Port. The array forms map element by element in order and return null
 * for a null array instead of throwing.
 */
namespace Meltavex.Common.Remoting
{
    using System.Linq;
    using Meltavex.Remote.Client;

    public static class ConnectPointConfigurationExtensions
    {
        /// <summary>
        /// Any extra state of a ManagedConnectPoint, such as its product or test results, is
        /// dropped, and converting back yields a plain ConnectPoint.
        /// </summary>
        public static ConnectPointConfiguration.ConnectPointInfo ToInfo(this ConnectPoint connectPoint)
        {
            var info = new ConnectPointConfiguration.ConnectPointInfo()
            {
                Address = connectPoint.Address,
                Port = connectPoint.Port
            };

            return info;
        }

        public static ConnectPointConfiguration.ConnectPointInfo[] ToInfo(this ConnectPoint[] connectPoints)
        {
            if (connectPoints == null)
            {
                return null;
            }

            return connectPoints.Select(connectPoint => connectPoint.ToInfo()).ToArray();
        }

        public static ConnectPoint ToConnectPoint(this ConnectPointConfiguration.ConnectPointInfo info)
        {
            var connectPoint = new ConnectPoint(info.Address, info.Port);
            return connectPoint;
        }

        public static ConnectPoint[] ToConnectPoints(this ConnectPointConfiguration.ConnectPointInfo[] infos)
        {
            if (infos == null)
            {
                return null;
            }

            return infos.Select(connectPointInfo => connectPointInfo.ToConnectPoint()).ToArray();
        }
    }
}
