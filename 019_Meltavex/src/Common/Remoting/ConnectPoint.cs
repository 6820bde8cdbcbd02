using System;
using System.Linq;

namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// Describes a location for connecting to Meltavex components
  /// </summary>
  [Serializable]
  public class ConnectPoint
  {
    /// <summary>
    /// Built once in the constructor. Equals and GetHashCode compare only this text, ignoring case,
    /// so "HOST:80" equals "host:80".
    /// </summary>
    readonly string stringRepresentation;
    public readonly string Address;
    public readonly int Port;

    public enum ConnectionTypes { Undefined, TCP, Http, Https }

    private ConnectionTypes _connectionType;

    /// <summary>
    /// Define a connection point by Address/Port
    /// </summary>
    /// <param name="address">Destination address (e.g., http://server.example/Services)</param>
    /// <param name="port">Destination port</param>
    public ConnectPoint(string address, int port)
    {
      Address = address;
      Port = port;
      stringRepresentation = String.Format("{0}:{1}", Address, Port);
    }

    /// <summary>
    /// Resolved lazily from Address. Undefined is never stored, so a null or empty Address is
    /// re-checked on every call.
    /// </summary>
    private ConnectionTypes m_connectionType
    {
      get
      {
        if (_connectionType == ConnectionTypes.Undefined)
        {
          _connectionType = ConnectPoint.GetConnectionType(this.Address);
        }
        return _connectionType;
      }
    }
    public bool IsTcp()
    {
      return m_connectionType == ConnectionTypes.TCP;
    }
    public bool IsHttp()
    {
      return m_connectionType == ConnectionTypes.Http;
    }
    public bool IsHttps()
    {
      return m_connectionType == ConnectionTypes.Https;
    }
    public static ConnectionTypes GetConnectionType(string address)
    {
		 if (string.IsNullOrEmpty(address))
        {
          return ConnectionTypes.Undefined;
        }

        if (address.Length < 4 || !address.Contains(":"))
        {
          return ConnectionTypes.TCP;
        }
        // HTTPS must be tested before HTTP, because every HTTPS address also starts with "HTTP".
        if (address.ToUpper().StartsWith("HTTPS"))
        {
          return ConnectionTypes.Https;
        }
        if (address.ToUpper().StartsWith("HTTP"))
        {
          return ConnectionTypes.Http;
        }
        return ConnectionTypes.TCP;
    }

    /// <summary>
    /// Returns a string representation of this connect point in the form "Address:Port"
    /// </summary>
    /// <returns>Connect point address and port, with a colon in between (ex. "192.168.1.20:42")</returns>
    public override string ToString()
    {
      return stringRepresentation;
    }

    public override bool Equals(object obj)
    {
      ConnectPoint other = obj as ConnectPoint;
      return other != null && other.stringRepresentation.Equals(this.stringRepresentation, StringComparison.InvariantCultureIgnoreCase);
    }

    public override int GetHashCode()
    {
      return StringComparer.InvariantCultureIgnoreCase.GetHashCode(stringRepresentation);
    }
  }
}
