/*
 * Describes a server endpoint as an address and port, and works out from the address text whether
 * it is TCP, HTTP or HTTPS. The "address:port" string built once in the constructor is the
 * ToString output and the only input to equality and hashing. Both compare ignoring case, so two
 * points are equal when their address and port match apart from letter case. The connection type
 * is worked out on first use and then cached.
 */
global using ConnectPoint = Meltavex.Remote.Client.ConnectPoint;
using System;

using Meltavex.Remote.Client;

namespace Meltavex.Remote.Client
{
    /// <summary>
    /// This class provides a means to describe a server and its address
    /// </summary>
    [Serializable]
    public class ConnectPoint : IConnectionInfo
    {
        public enum ConnectionTypes
        { Undefined, TCP, Http, Https };

        private readonly string
            stringRepresentation;
        public readonly string Address;
        public readonly int Port;
        private ConnectionTypes _connectionType = ConnectionTypes.Undefined;

        public ConnectPoint(string address, int port)
        {
            Address = address;
            Port = port;
            stringRepresentation = string.Format("{0}:{1}", Address, Port);
        }

        private ConnectionTypes ConnectionType
        {
            get
            {
                // Undefined also marks "not yet computed". A null or empty address classifies as
                // Undefined again, so it is recomputed on every call and all three Is checks
                // return false.
                if (_connectionType == ConnectionTypes.Undefined)
                {
                    _connectionType = GetConnectionType(Address);
                }

                return _connectionType;
            }
        }

        public bool IsTcp()
        {
            return ConnectionType == ConnectionTypes.TCP;
        }

        public bool IsHttp()
        {
            return ConnectionType == ConnectionTypes.Http;
        }

        public bool IsHttps()
        {
            return ConnectionType == ConnectionTypes.Https;
        }

        public static ConnectionTypes GetConnectionType(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return ConnectionTypes.Undefined;
            }

            if (address.Length >= 4 && address.Contains(":"))
            {
                if (address.ToUpper().StartsWith("HTTPS"))
                {
                    return ConnectionTypes.Https;
                }
                if (address.ToUpper().StartsWith("HTTP"))
                {
                    return ConnectionTypes.Http;
                }
            }

            return ConnectionTypes.TCP;
        }

        public override string ToString()
        {
            return stringRepresentation;
        }

        public override bool Equals(object obj)
        {
            var connect = obj as ConnectPoint;
            return (connect != null) && (connect.stringRepresentation.Equals(stringRepresentation, StringComparison.InvariantCultureIgnoreCase));
        }

        public override int GetHashCode()
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(stringRepresentation);
        }
    }
}
