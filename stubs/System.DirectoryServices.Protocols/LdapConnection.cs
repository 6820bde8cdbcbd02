// Stand-in for System.DirectoryServices.Protocols.LdapConnection, LdapDirectoryIdentifier, LdapSessionOptions, AuthType and
// LdapException (.NET Framework), whose LdapConnection throws NotImplementedException on Mono 6.8. Only the members that
// 022 LdapAdministrationProvider calls; the connection, bind and search are done by Mono's Novell.Directory.Ldap.
// Binds: AuthType.Basic (simple bind with the credential's user name as DN) and AuthType.Anonymous; the Windows-only SASL
// types (Negotiate, Kerberos, Ntlm, ...) are refused with error 7 (authentication method not supported).
// Error codes follow System.DirectoryServices.Protocols: a server that cannot be reached is 81, a refused password 49.
using System.Net;
using N = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Anonymous = 0,
        Basic = 1,
        Negotiate = 2,
        Ntlm = 3,
        Digest = 4,
        Sicily = 5,
        Dpa = 6,
        Msn = 7,
        External = 8,
        Kerberos = 9
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            Servers = new[] { server };
            PortNumber = portNumber;
        }

        public string[] Servers { get; }

        public int PortNumber { get; }
    }

    public sealed class LdapSessionOptions
    {
        internal LdapSessionOptions()
        {
        }

        public int ProtocolVersion { get; set; } = 3;

        public bool SecureSocketLayer { get; set; }
    }

    public class LdapException : Exception
    {
        public LdapException(int errorCode, string message, Exception inner = null)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }

        /// <summary>
        /// Turns a Novell error into the error System.DirectoryServices.Protocols gives (a failed connect is "server down", 81).
        /// </summary>
        internal static LdapException From(N.LdapException ex)
        {
            var code = ex.ResultCode == N.LdapException.CONNECT_ERROR ? N.LdapException.SERVER_DOWN : ex.ResultCode;
            var message = code == N.LdapException.SERVER_DOWN ? "The LDAP server is unavailable."
                : code == N.LdapException.INVALID_CREDENTIALS ? "The supplied credential is invalid."
                : ex.LdapErrorMessage ?? ex.Message;
            return new LdapException(code, message, ex);
        }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier _identifier;
        private readonly NetworkCredential _credential;
        private readonly AuthType _authType;
        private N.LdapConnection _connection;

        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            _identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
            _credential = credential;
            _authType = authType;
        }

        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        /// <summary>
        /// Connects (first time) and binds with the credential given to the constructor.
        /// </summary>
        public void Bind()
        {
            if (_authType != AuthType.Basic && _authType != AuthType.Anonymous)
                throw new LdapException(N.LdapException.AUTH_METHOD_NOT_SUPPORTED, $"Authentication type {_authType} is not supported here (simple binds only).");
            try
            {
                if (_connection == null)
                {
                    _connection = new N.LdapConnection { SecureSocketLayer = SessionOptions.SecureSocketLayer };
                    _connection.Connect(_identifier.Servers[0], _identifier.PortNumber);
                }
                if (_authType == AuthType.Basic)
                {
                    var dn = String.IsNullOrEmpty(_credential?.Domain) ? _credential?.UserName : _credential.Domain + "\\" + _credential.UserName;
                    _connection.Bind(SessionOptions.ProtocolVersion, dn ?? String.Empty, _credential?.Password ?? String.Empty);
                }
            }
            catch (N.LdapException ex)
            {
                throw LdapException.From(ex);
            }
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            if (!(request is SearchRequest search))
                throw new NotSupportedException("Only search requests are supported here.");
            if (_connection == null)
                Bind();
            try
            {
                string[] attributes = null;
                if (search.Attributes.Count > 0)
                {
                    attributes = new string[search.Attributes.Count];
                    search.Attributes.CopyTo(attributes, 0);
                }
                var results = _connection.Search(search.DistinguishedName, (int)search.Scope, search.Filter as string ?? "(objectClass=*)", attributes, false);
                var entries = new SearchResultEntryCollection();
                while (results.hasMore())
                {
                    N.LdapEntry entry;
                    try
                    {
                        entry = results.next();
                    }
                    catch (N.LdapReferralException)
                    {
                        continue;
                    }
                    entries.Add(new SearchResultEntry(entry));
                }
                return new SearchResponse(entries);
            }
            catch (N.LdapException ex)
            {
                throw LdapException.From(ex);
            }
        }

        public void Dispose()
        {
            if (_connection != null)
                Close(_connection);
            _connection = null;
        }

        /// <summary>
        /// Ends a Novell connection. Novell's Disconnect stops its reader thread with Thread.Abort, which at times brings Mono down
        /// (or throws NullReferenceException when the reader stops at the same moment); an unbind makes the server close the
        /// connection, so the reader thread ends by itself, and Disconnect is left for a server that does not close it in time.
        /// </summary>
        internal static void Close(N.LdapConnection connection)
        {
            try
            {
                if (!connection.Connected)
                    return;
                connection.SendRequest(new N.LdapUnbindRequest(null), null, null);
                for (var until = DateTime.UtcNow.AddSeconds(2); connection.Connected && DateTime.UtcNow < until;)
                    Threading.Thread.Sleep(5);
                if (connection.Connected)
                    connection.Disconnect();
            }
            catch (N.LdapException)
            {
            }
        }
    }
}
