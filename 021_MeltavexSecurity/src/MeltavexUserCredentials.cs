using System;
using System.Text;
using System.Security.Principal;

namespace Meltavex.Security
{
    /// <summary>
    /// Evidence holds different bytes depending on the constructor: 16 GUID bytes for tickets, a
    /// SID in binary form for Windows identities, or password bytes.
    /// </summary>
    [Serializable]
    public class MeltavexUserCredentials
    {
        readonly String _userName;
        readonly Byte[] _evidence;
        readonly Boolean _isAuthenticationTicket;
        readonly Boolean _isLimitedUseToken;
        readonly Boolean _adAuthentication;
        readonly Boolean _allowExpiredPasswords;
        Boolean _isSystem;
        /// <summary>
        /// The initializer runs for every constructor, so each instance expires 5 minutes after it
        /// was built, in UTC; there is no setter to extend it.
        /// </summary>
        DateTime _credentialExpiration = DateTime.UtcNow.AddMinutes(5.0); // credentials are good for 5 minutes

        /// <summary>
        /// UserName and Evidence stay null; only the expiration from the field initializer is set.
        /// </summary>
        public MeltavexUserCredentials() { }

        /// <summary>
        /// Construct a user credentials with an authentication ticket
        /// </summary>
        /// <param name="authenticationTicket"></param>
        internal MeltavexUserCredentials(Guid authenticationTicket)
        {
            _isAuthenticationTicket = true;

            // Guid.ToByteArray always yields 16 bytes.
            _evidence = authenticationTicket.ToByteArray();
        }

        /// <summary>
        /// Construct a user credentials with a windows identity credentials
        /// WindowsIdentity should have been authenticated prior to construction of this credentials.
        /// </summary>
        internal MeltavexUserCredentials(WindowsIdentity identity)
        {
            DateTime now = DateTime.UtcNow;
            // credentials are good for 5 minutes
            _credentialExpiration = now.AddMinutes(5.0);

            // An unauthenticated identity throws before any identity data is read.
            if (identity.IsAuthenticated == false)
                throw new Meltavex.Security.Exceptions.InvalidUserException("The Windows identity has not been authenticated.");

            _adAuthentication = true;

            _isSystem = identity.IsSystem;

            SecurityIdentifier sid;

            if (identity.IsSystem)
            {
                // The escaped braces give a name such as "HOST1\{HOST1}" for a machine named
                // HOST1.
                _userName = String.Format(@"{0}\{{{0}}}", Environment.MachineName);

                // For the system account, the evidence comes from this call rather than from
                // identity.User.
                sid = Win32.GetLsaSecurityIdentifier();
            }
            else
            {
                _userName = identity.Name;

                sid = identity.User;
            }
            // Sized to the SID's binary length so that GetBinaryForm fills it exactly from offset
            // 0.
            _evidence = new Byte[sid.BinaryLength];

            sid.GetBinaryForm(_evidence, 0);
        }

        /// <summary>
        /// Construct a user credentials with a username and password
        /// This is one of the three methods that end users will interact with
        /// and is the 'good' path.
        /// </summary>
        internal MeltavexUserCredentials(String userName, String password, Boolean allowExpiredPasswords)
        {
            _userName = userName;
            // UTF-16 little-endian, so "ab" becomes 4 bytes; a null password makes GetBytes throw
            // ArgumentNullException.
            _evidence = Encoding.Unicode.GetBytes(password);
            _allowExpiredPasswords = allowExpiredPasswords;
        }

        /// <summary>
        /// Construct a user credentials with a username and pwd
        /// This method is called by clients who have their own password encodings
        /// for example lateralized VRS clients. This is the second of three methods
        /// that client applications will interact with and is the 'lateral' path.
        /// </summary>
        internal MeltavexUserCredentials(String userName, Byte[] encodedPassword, Boolean allowExpiredPasswords)
        {
            _userName = userName;
            // The array is stored as given, not copied, so later changes by the caller show up in
            // Evidence.
            _evidence = encodedPassword;
            _allowExpiredPasswords = allowExpiredPasswords;
        }

        /// <summary>
        /// Getter for the username
        /// </summary>
        public String UserName
        {
            get
            {
                return _userName;
            }
        }

        public Byte[] Evidence
        {
            get
            {
                // Returns the stored array itself, not a copy.
                return _evidence;
            }
        }

        public Boolean IsAuthenticationTicket
        {
            get
            {
                return _isAuthenticationTicket;
            }
        }

        public Boolean IsLimitedUseToken
        {
            get
            {
                return _isLimitedUseToken;
            }
        }

        public Boolean ADAuthentication
        {
            get
            {
                return _adAuthentication;
            }
        }

        public Boolean AllowExpiredPasswords
        {
            get
            {
                return _allowExpiredPasswords;
            }
        }
        
        public Boolean IsSystem
        {
            get
            {
                return _isSystem;
            }
            // The only flag that can change after construction.
            set
            {
                _isSystem = value;
            }
        }

        /// <summary>
        /// The limited-use token's parameter UID, encrypted with the server's encryption key (used with <see cref="Salt"/>
        /// when <see cref="Evidence"/> is empty).
        /// </summary>
        public String EncryptedGUID { get; set; }

        /// <summary>
        /// The salt <see cref="EncryptedGUID"/> was encrypted with.
        /// </summary>
        public String Salt { get; set; }

        /// <summary>
        /// The limited-use token's URL key.
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// The user's response to the limited-use token's security challenge.
        /// </summary>
        public String UserResponse { get; set; }

        public DateTime CredentialExpiration
        {
            get
            {
                return _credentialExpiration;
            }
        }

        /// <summary>
        /// Only the two named kinds set a flag; any other kind leaves both false while Evidence
        /// still holds the 16 GUID bytes.
        /// </summary>
        internal MeltavexUserCredentials(Guid authenticationTicket, AuthenticationHelper.CredentialKind kind)
        {
            _isAuthenticationTicket = (kind == AuthenticationHelper.CredentialKind.AuthenticationTicket);
            _isLimitedUseToken = (kind == AuthenticationHelper.CredentialKind.LimitedUseToken);
            _evidence = authenticationTicket.ToByteArray();
        }
    }
}
