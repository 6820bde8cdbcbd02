using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// The static constructor runs on first use. It installs a process-wide certificate callback,
  /// turns remoting custom errors off and registers the client channels. If any step throws, the
  /// type becomes unusable for the rest of the process.
  /// </summary>
  public class RemotingHelper
  {
    public const bool SecuredByDefault = false;
    public const int BinarySerializationMinimum = 200;

    /// <summary>
    /// Keyed by "service-address-port". Failed lookups are stored as 0.0, so an unreachable service
    /// is not asked again for the life of the process.
    /// </summary>
    private static Dictionary<string, Version> versionCache = new Dictionary<string, Version>();

    static RemotingHelper()
    {
      // This replaces any other validation callback in the process. Only certificates with no SSL
      // policy errors are accepted, and every rejection is traced.
      ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
      {
        if (sslPolicyErrors == SslPolicyErrors.None)
        {
          return true;
        }
        Trace.WriteLine(string.Format("Rejecting server certificate: {0}", sslPolicyErrors.ToString()));
        return false;
      };
      // With custom errors off, remote callers receive full exception details, including callers
      // on other machines.
      RemotingConfiguration.CustomErrorsMode = System.Runtime.Remoting.CustomErrorsModes.Off;
      PrepareClientChannels();
    }

    public static Version ReadServerVersion(string versionServiceName, string address, int port)
    {
      // 0.0 is returned when the proxy is null or the call fails.
      Version remoteVersion = new Version(0, 0);
      string signature = string.Format("{0}-{1}-{2}", versionServiceName, address, port);
      if (versionCache.ContainsKey(signature))
      {
        remoteVersion = versionCache[signature];
      }
      else
      {
        // Not cached yet, so ask the remote service through the IVersionData interface
        try
        {
          IVersionData version = GetRemoteObject<IVersionData>(versionServiceName, address, port);
          // A null proxy is not cached, so the next call tries again.
          if (version != null)
          {
            remoteVersion = version.ReadVersion();
            versionCache[signature] = remoteVersion;
          }
        }
        catch
        {
          // The failure is remembered as 0.0 and not retried.
          versionCache[signature] = remoteVersion;
        }
      }
      return remoteVersion;
    }

    public static TRequestedInterface GetRemoteObject<TRequestedInterface>(string serviceName, string address, int port)
    {
      string objectUri = GetRemoteObjectUri(serviceName, address, port);
      // Connect only builds a proxy. Connection errors appear on the first method call, not here.
      return (TRequestedInterface)RemotingServices.Connect(typeof(TRequestedInterface), objectUri);
    }

    public static RequestedInterface GetRemoteObject<RequestedInterface>(string objectName, ConnectPoint connectPoint)
    {
      return GetRemoteObject<RequestedInterface>(objectName, connectPoint.Address, connectPoint.Port);
    }

    public static void HostObjectForRemoteAccess<HostedType>(string objectName) where HostedType : MarshalByRefObject
    {
      HostObjectForRemoteAccess(typeof(HostedType), objectName);
    }

    public static void HostObjectForRemoteAccess(Type objectType, string objectName)
    {
      // SingleCall creates a new instance for every call, so no state survives between calls.
      RemotingConfiguration.RegisterWellKnownServiceType(objectType, objectName, WellKnownObjectMode.SingleCall);
    }

    public static void HostObjectForRemoteAccess(MarshalByRefObject obj, string objectName)
    {
      // Publishes this one instance, which every caller shares.
      RemotingServices.Marshal(obj, objectName);
    }

    /// <summary>
    /// Call this method on the "server" side (that is, the process that intends to provide objects
    /// that can be accessed remotely) once before hosting any objects.
    /// </summary>
    /// <param name="port">The port to accept connections from this application</param>
    /// <param name="allowRemoteConnections">True if remote applications can connect to this one</param>
    public static void PrepareHost(int port, bool allowRemoteConnections)
    {
      PrepareHost(port, allowRemoteConnections, SecuredByDefault);
    }

    /// <summary>
    /// Call this method on the "server" side (that is, the process that intends to provide objects
    /// that can be accessed remotely) once before hosting any objects.
    /// </summary>
    /// <param name="port">The port to accept connections from this application</param>
    /// <param name="allowRemoteConnections">True if remote applications can connect to this one</param>
    /// <param name="secured">Whether the remote connection should be over a Secured channel</param>
    public static void PrepareHost(int port, bool allowRemoteConnections, bool secured)
    {
      string channelName = null;
      string ipcPortName;
      try
      {
        // The name includes the port and the security flag, e.g. "MeltavexTcpServerChannel4000".
        // Repeating a call with the same values registers nothing new.
        var chanelPostFix = secured ? "MeltavexSecureTcpServerChannel" : "MeltavexTcpServerChannel";
        channelName = chanelPostFix + port;

        // if we already have a channel, do not make another one
        if (ChannelServices.GetChannel(channelName) == null)
        {
          BinaryServerFormatterSinkProvider serverFormatterSink = new BinaryServerFormatterSinkProvider();
          // Low limits which types incoming calls may deserialize.
          serverFormatterSink.TypeFilterLevel = TypeFilterLevel.Low;
          Hashtable channelProperties = new Hashtable();
          channelProperties["name"] = channelName;
          channelProperties["port"] = port;
          // When remote connections are not allowed, only local requests are accepted.
          channelProperties["rejectRemoteRequests"] = !allowRemoteConnections;
          channelProperties["secure"] = secured; // the "secure" property sets IsSecured (Mono's TcpServerChannel has no IsSecured)

          IServerChannelSinkProvider[] serverSinkProviders = new IServerChannelSinkProvider[] { serverFormatterSink };
          // Only the first provider in the array is passed to the channel.
          TcpServerChannel channel = new TcpServerChannel(channelProperties, serverSinkProviders[0]);

          ChannelServices.RegisterChannel(channel, secured);
        }
      }
      catch (Exception e)
      {
        throw new ApplicationException("Unable to configure this application to allow remote access via TCP.", e);
      }

      var chanelPostFixIpc = secured ? "MeltavexSecureIpcServerChannel" : "MeltavexIpcServerChannel";

      ipcPortName = chanelPostFixIpc + port;
      // Example for port 4000: channel "MeltavexIpcServerChannel4000" on IPC port
      // "localhost:4000". The TCP channel is registered first, so a TCP failure throws before any
      // IPC setup.
      var portNameIpc = "localhost:" + port;
      //Add IPC support with the same settings as above - adding support for inter-process
      //communication for application on the same machine.
      CreateIpcChannel(ipcPortName, portNameIpc, secured);
    }

    public static void CreateIpcChannel(string channelName, string portName, bool secured)
    {
      try
      {
        if (ChannelServices.GetChannel(channelName) == null)
        {
          BinaryServerFormatterSinkProvider serverFormatterSink = new BinaryServerFormatterSinkProvider();
          serverFormatterSink.TypeFilterLevel = TypeFilterLevel.Low;
          Hashtable ipcProperties = new Hashtable();
          ipcProperties["name"] = channelName;
          ipcProperties["portName"] = portName;

          // authorizedGroup takes an account name, so the World SID is translated to the local
          // account name. This lets any local user open the pipe.
          SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
          NTAccount account = sid.Translate(typeof(NTAccount)) as NTAccount;

          ipcProperties["authorizedGroup"] = account.Value;
          ipcProperties["exclusiveAddressUse"] = "false";

          ChannelServices.RegisterChannel(new IpcServerChannel(ipcProperties, serverFormatterSink), false);
        }
      }
      catch (Exception e)
      {
        throw new ApplicationException("Unable to configure this application to allow remote access via IPC.", e);
      }
    }

    /// <summary>
    /// Called once from the static constructor on both the host and client applications.
    /// It registers the HTTP(S), TCP and IPC client channels used to reach remote objects.
    /// </summary>
    private static void PrepareClientChannels()
    {
      try
      {
        HttpErrorMessageSinkProvider httpSinkProvider = new HttpErrorMessageSinkProvider();

        BinaryClientFormatterSinkProvider binaryClientSink = new BinaryClientFormatterSinkProvider();
        // The binary formatter runs first and then hands off to the HTTP error sink, which wraps
        // the transport sink.
        binaryClientSink.Next = httpSinkProvider;

        Hashtable clientProperties = new Hashtable();
        clientProperties["name"] = "MeltavexHttpClientChannel";
        HttpClientChannel hcc = new HttpClientChannel(clientProperties, binaryClientSink);

        // The channel names are fixed. This runs once per process from the static constructor, so
        // each name is registered only once.
        ChannelServices.RegisterChannel(hcc, hcc.IsSecured);
      }
      catch (Exception e)
      {
        throw new ApplicationException("Unable to configure this application to access remote information via HTTP(S).", e);
      }
      try
      {
        Hashtable channelProperties = new Hashtable();
        channelProperties["name"] = "MeltavexTcpClientChannel";
        // The TCP client channel is always registered unsecured, whatever SecuredByDefault says.
        channelProperties["secure"] = false;  //forcing unsecured connections for the moment (the property form of IsSecured, which Mono lacks)
        BinaryClientFormatterSinkProvider binaryClientSink = new BinaryClientFormatterSinkProvider();
        var tld = new TcpClientChannel(channelProperties, binaryClientSink);
        ChannelServices.RegisterChannel(tld, false);
      }
      catch (Exception e)
      {
        throw new ApplicationException("Unable to configure this application to access remote information via TCP.", e);
      }

      try
      {
        //Add IPC support.
        Hashtable ipcProperties = new Hashtable();
        ipcProperties["name"] = "MeltavexIpcClientChannel";
        ChannelServices.RegisterChannel(new IpcClientChannel(ipcProperties, new BinaryClientFormatterSinkProvider()), false);
      }
      catch (Exception e)
      {
        throw new ApplicationException("Unable to configure this application to access remote information via IPC.", e);
      }
    }

    /// <summary>
    /// Given a request to acquire an object from another process,
    /// return a URI that the .NET remoting infrastructure can use to locate the server
    /// </summary>
    public static string GetRemoteObjectUri(string objectName, string address, int port)
    {
      objectName = objectName.Replace(".rem", "");
      string result = null;
      Uri remote;
      // A bare host with no scheme fails TryCreate and falls back to TCP. For absolute addresses,
      // the port argument replaces any port in the address.
      if (Uri.TryCreate(address, UriKind.Absolute, out remote))
      {
        result = string.Format("{0}://{1}:{2}/{3}/{4}.rem", remote.Scheme, remote.DnsSafeHost, port, remote.LocalPath, objectName);
      }
      else
      {
        result = string.Format("tcp://{0}:{1}/{2}", address, port, objectName);
      }
      return result;
    }
  }
}
