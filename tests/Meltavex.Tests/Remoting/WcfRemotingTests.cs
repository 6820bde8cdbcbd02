using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Meltavex.Common.Interfaces;
using Meltavex.Remote.Client;
using Meltavex.Remote.Client.Wcf;
using Meltavex.Remoting.Server.Wcf;
using Xunit;

namespace Meltavex.Tests.Remoting
{
    /// <summary> Server side of the tests: the code's contracts served by its RemotingServer (Kestrel, CoreWCF stand-in) on one port. </summary>
    public sealed class WcfHost : IDisposable
    {
        public readonly int Port = FreePort();

        public WcfHost()
        {
            RemotingServer.HostObjectForRemoteAccess<IFileStore, EchoFileStore>("FileStore");
            RemotingServer.HostObjectForRemoteAccess<IVersionData, VersionService>("Version");
            RemotingServer.HostObjectForRemoteAccess<IRequestStore, RequestStore>("RequestStore");
            RemotingServer.StartHost(Port, false, null);
        }

        public void Dispose() => RemotingServer.StopHost();

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary> Answers with what reached it: the parameters, the token header and the client address (RemotingCallContext). </summary>
        public class EchoFileStore : IFileStore
        {
            public byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier, TimeSpan? maxTimeWait, int page, out int totalPages)
            {
                if (file == "missing")
                    throw new FileNotFoundException("no such file: " + file);
                totalPages = page + 1;
                return Encoding.UTF8.GetBytes(string.Join("|", machineSID, versionQualifier?.VersionString, maxTimeWait,
                    RemotingCallContext.GetData("MeltaVex_Key@Token"), RemotingCallContext.GetData("ClientIPAddress")));
            }

            public byte[] GetFile(string machineSID, string file, TimeSpan? maxTimeWait, int page, out int totalPages) => throw new NotImplementedException();
            public FileInformation GetFileInformation(string machineSID, string file) => throw new NotImplementedException();
            public FileInformation GetFileInformation(string machineSID, string file, VersionQualifier versionQualifier) => throw new NotImplementedException();
            public void UploadFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data) => throw new NotImplementedException();
        }

        public class VersionService : IVersionData
        {
            public Version ReadVersion() => new Version(7, 2, 1, 5);
        }

        public class RequestStore : IRequestStore
        {
            public static readonly List<TelbevexResponse> Responses = new List<TelbevexResponse>();

            public TelbevexRequest[] GetRequests(string machineSID) => new[]
            {
                new TelbevexRequest { RequestID = 7, Request = new PasswordUpdateRequest { UserName = "nrsvc", Domain = machineSID,
                    Products = PasswordUpdateRequest.AuthorizedProducts.RISAndPACS, DatabasePrivilegeLevel = PasswordUpdateRequest.PrivilegeLevel.Administrator } },
            };

            public void SendRequestResponse(TelbevexResponse response) => Responses.Add(response);
            public void RequestCompleted(string machineSID, long requestID) => throw new NotImplementedException();
            public void RequestFailed(string machineSID, long requestID, Exception error) => throw new NotImplementedException();
        }
    }

    public class WcfRemotingTests : IClassFixture<WcfHost>, IDisposable
    {
        readonly WcfHost _host;

        public WcfRemotingTests(WcfHost host)
        {
            _host = host;
            RemotingHelper.Current.UseWcf();
        }

        public void Dispose() => RemotingHelper.Current.Close();

        // A client call through RemotingHelper after UseWcf (as 034 Program.Main sets it up): in-parameters (a
        // [Serializable] class, a nullable TimeSpan), the result, an out parameter, and the token set with SetContextData
        // arriving as a SOAP header in the server's RemotingCallContext, beside the client address.
        [Fact]
        public void CallCarriesParametersResultOutParameterAndTokenHeader()
        {
            string token = Guid.NewGuid().ToString();
            RemotingHelper.SetContextData("MeltaVex_Key@Token", token);
            var store = RemotingHelper.GetRemoteObject<IFileStore>("FileStore", "127.0.0.1", _host.Port);

            byte[] data = store.GetFile("S-1-5-21-1", "a.zip", new VersionQualifier("1.2"), TimeSpan.FromSeconds(90), 4, out int totalPages);

            Assert.Equal(5, totalPages);
            Assert.Equal("S-1-5-21-1|1.2|00:01:30|" + token + "|127.0.0.1", Encoding.UTF8.GetString(data));
        }

        // Error path: the server's ErrorHandler names the exception type in the fault, the client rethrows that type.
        [Fact]
        public void ServerExceptionComesBackAsItsOwnType()
        {
            var store = RemotingHelper.GetRemoteObject<IFileStore>("FileStore", "127.0.0.1", _host.Port);

            var error = Assert.Throws<FileNotFoundException>(() => store.GetFile("S-1-5-21-1", "missing", null, null, 1, out _));
            Assert.Equal("no such file: missing", error.Message);
        }

        // A hosted version service answers ReadServerVersion; a server that is down reads as version 0.0, and a call to it
        // fails with a communication error.
        [Fact]
        public void HostedVersionServiceAnswersAndAServerThatIsDownDoesNot()
        {
            Assert.Equal(new Version(7, 2, 1, 5), RemotingHelper.ReadServerVersion("Version", "127.0.0.1", _host.Port));

            int down = WcfHost.FreePort();
            Assert.Equal(new Version(0, 0), RemotingHelper.ReadServerVersion("Version", "127.0.0.1", down));
            var store = RemotingHelper.GetRemoteObject<IFileStore>("FileStore", "127.0.0.1", down);
            Assert.ThrowsAny<System.ServiceModel.CommunicationException>(() => store.GetFile("S", "a.zip", null, null, 1, out _));
        }

        // The request store contract: a request carries a known request type whose data members arrive (members without
        // [DataMember] arrive as their defaults), and a response carries its error back to the server (an Exception: the
        // contract lists no derived exception types).
        [Fact]
        public void RequestStoreCarriesRequestsAndResponses()
        {
            var store = RemotingHelper.GetRemoteObject<IRequestStore>("RequestStore", "127.0.0.1", _host.Port);

            var request = Assert.Single(store.GetRequests("S-1-5-21-9"));
            Assert.Equal(7, request.RequestID);
            var update = Assert.IsType<PasswordUpdateRequest>(request.Request);
            Assert.Equal("nrsvc", update.UserName);
            Assert.Equal("S-1-5-21-9", update.Domain);
            Assert.Equal(PasswordUpdateRequest.AuthorizedProducts.RISAndPACS, update.Products);
            Assert.Equal(PasswordUpdateRequest.PrivilegeLevel.None, update.DatabasePrivilegeLevel);

            WcfHost.RequestStore.Responses.Clear();
            store.SendRequestResponse(new TelbevexResponse { RequestID = 7, MachineSID = "S-1-5-21-9", Error = new Exception("no such user") });
            var response = Assert.Single(WcfHost.RequestStore.Responses);
            Assert.Equal("S-1-5-21-9", response.MachineSID);
            Assert.False(response.WasSuccess);
            Assert.Equal("no such user", response.Error.Message);
        }
    }
}
