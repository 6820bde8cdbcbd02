/*
 * Turns credentials into AuthenticationToken objects by calling an IAuthentication store, either
 * passed in or fetched through remoting by computer and port. Credentials can be a Windows
 * identity, a user name and password, a Guid ticket or limited-use token, or a local client
 * certificate. Each path that builds a token stores its security key in client context data, in a
 * slot named from SecurityKeyPrefix and the store's system ID, and fills CurrentUserToken if it is
 * still empty. LogOut, ReportActivity and IsValid re-attach a token's key before calling its
 * store, so tokens for different systems can coexist in one context.
 */
using System;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;

using Meltavex.Common.Configuration;
using Meltavex.Common.Remoting;
using Meltavex.Utilities.Cryptography;
using Meltavex.Utilities.Extensions;
using Meltavex.Utilities;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents the authentication manager for a client platform to log into a server and track his/her actions
    /// </summary>
    public static class AuthenticationHelper
    {
        #region Constants

        /// <summary>
        /// Start of the context-slot name for a security key; GetSystemCallContextName appends the
        /// authenticating system's Guid, so each system has its own slot.
        /// </summary>
        public const string SecurityKeyPrefix = "MeltaVex_Key@";

        #endregion
        #region Public Constants

        public const char FieldDelimiter = (char)31;

        #endregion

        #region Public Config

        /// <summary>
        /// Process-wide switch read by every password, identity and ticket sign-in: true sends
        /// Environment.MachineName to the store as the user location, false sends the literal
        /// "UNKNOWN". Certificate sign-ins send the machine name whatever this is set to.
        /// </summary>
        public static bool MachineBasedSessions = true;

        #endregion
        #region Enumerations

        public enum CredentialKind
        {
            AuthenticationTicket,
            LimitedUseToken
        }

        #endregion

        #region Public Fields 

        // this is to keep track of the AuthenticationToken that belongs to the current user/session
        public static AuthenticationToken CurrentUserToken = null;

        #endregion

        #region Public Methods

        public static AuthenticationToken Authenticate(IAuthentication authStore)
        {
            MeltavexUserCredentials credentials = new MeltavexUserCredentials(WindowsIdentity.GetCurrent());

            return Authenticate(authStore, credentials);
        }

        public static AuthenticationToken Authenticate(IAuthentication authStore, WindowsIdentity identity)
        {
            MeltavexUserCredentials credentials = new MeltavexUserCredentials(identity);

            return Authenticate(authStore, credentials);
        }

        public static AuthenticationToken Authenticate(IAuthentication authStore, string userName, string password)
        {
            MeltavexUserCredentials credentials = new MeltavexUserCredentials(userName, password, false);

            return Authenticate(authStore, credentials);
        }

        public static AuthenticationToken Authenticate(IAuthentication authStore, Guid authenticationTicket)
        {
            return Authenticate(authStore, authenticationTicket, CredentialKind.AuthenticationTicket);
        }

        public static AuthenticationToken Authenticate(IAuthentication authStore, Guid credential, CredentialKind kind)
        {
            MeltavexUserCredentials credentials = new MeltavexUserCredentials(credential, kind);

            return Authenticate(authStore, credentials);
        }

        /// <summary>
        /// The computer/port overloads fetch the remote IAuthentication registered under the
        /// AuthenticationService name, then follow the same path as the store-based overloads.
        /// </summary>
        public static AuthenticationToken Authenticate(string computer, int port)
        {
            IAuthentication authStore = RemotingHelper.GetRemoteObject<IAuthentication>(ServiceNames.AuthenticationService.ToString(), computer, port);

            MeltavexUserCredentials credentials = new MeltavexUserCredentials(WindowsIdentity.GetCurrent());

            return Authenticate(authStore, credentials);
        }

        public static AuthenticationToken Authenticate(string computer, int port, WindowsIdentity identity)
        {
            IAuthentication authStore = RemotingHelper.GetRemoteObject<IAuthentication>(ServiceNames.AuthenticationService.ToString(), computer, port);

            MeltavexUserCredentials credentials = new MeltavexUserCredentials(identity);

            return Authenticate(authStore, credentials);
        }

        public static AuthenticationToken Authenticate(string computer, int port, string userName, string password)
        {
            MeltavexUserCredentials credentials = new MeltavexUserCredentials(userName, password, false);

            return Authenticate(RemotingHelper.GetRemoteObject<IAuthentication>(ServiceNames.AuthenticationService.ToString(), computer, port), credentials);
        }

        /// <summary>
        /// Reports an expired password through the out flag instead of an exception. If the store
        /// throws PasswordHasExpiredException, the flag becomes true and null is returned.
        /// Otherwise a second remote call reads the user record from UserDataService, the flag
        /// takes its PasswordRequiresChange value, and the token is returned. Other exceptions
        /// propagate.
        /// </summary>
        public static AuthenticationToken Authenticate(string computer, int port, string userName, string password, out bool passwordIsExpired)
        {
            AuthenticationToken authToken = null;
            passwordIsExpired = false;

            try
            {
                authToken = Authenticate(computer, port, userName, password);
            }
            catch (Exceptions.PasswordHasExpiredException)
            {
                passwordIsExpired = true;
            }

            if (!passwordIsExpired)
            {
                IUserData userDataService = RemotingHelper.GetRemoteObject<IUserData>(ServiceNames.UserDataService.ToString(), computer, port);
                UserInfo userInfo = userDataService.GetUser(authToken.UserInformation.UserID);

                passwordIsExpired = userInfo.PasswordRequiresChange;
            }

            return authToken;
        }

        public static AuthenticationToken Authenticate(string computer, int port, Guid authenticationTicket)
        {
            IAuthentication authStore = RemotingHelper.GetRemoteObject<IAuthentication>(ServiceNames.AuthenticationService.ToString(), computer, port);

            MeltavexUserCredentials credentials = new MeltavexUserCredentials(authenticationTicket);

            return Authenticate(authStore, credentials);
        }

        public static AuthenticationToken Authenticate(string computer, int port, Guid credential, CredentialKind kind)
        {
            return Authenticate(RemotingHelper.GetRemoteObject<IAuthentication>(ServiceNames.AuthenticationService.ToString(), computer, port), credential, kind);
        }

        /// <summary>
        /// Decrypts encryptedGuid using the EncryptionKey held by the remote external-parameters
        /// service and the salt converted by Encryption.StringToByte. It then signs in with the
        /// resulting Guid as a LimitedUseToken. Returns null when the service proxy is null or
        /// decryption yields an empty string.
        /// </summary>
        public static AuthenticationToken AuthenticateWithEncryptedGuid(string computer, int port, string encryptedGuid, string salt)
        {
            try
            {
                bool valid = false;
                string guidString = string.Empty;
                IReadExternalParametersLookup readExternalParamsLookupService = RemotingHelper.GetRemoteObject<IReadExternalParametersLookup>(ServiceNames.ExternalParametersLookupDataService.ToString(), computer, port);
                if (readExternalParamsLookupService != null)
                {
                    guidString = Encryption.Decrypt(encryptedGuid, readExternalParamsLookupService.EncryptionKey, Encryption.StringToByte(salt), out valid);
                }
                if (!string.IsNullOrEmpty(guidString))
                {
                    return Authenticate(computer, port, new Guid(guidString), CredentialKind.LimitedUseToken);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                // Any failure inside the try, including a decrypted string that is not a valid
                // Guid or a failed sign-in, is rethrown as a plain Exception with the original as
                // InnerException.
                throw new Exception("Could not use supplied guid for authentication", e);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Shared end of the password, identity and ticket overloads. It fetches the system ID,
        /// then has the store authenticate, which returns the key and fills the user information
        /// through the out parameter. The token's key is attached so GetSecurityKey and later
        /// helper calls find it. CurrentUserToken is set only when empty, so the first token stays
        /// current until LogOut clears it.
        /// </summary>
        private static AuthenticationToken Authenticate(IAuthentication authStore, MeltavexUserCredentials credentials)
        {
            AuthenticatedUserInformation uid;

            Guid sid = authStore.GetAuthenticatingSystemID();
            string sk = authStore.Authenticate(credentials, (MachineBasedSessions) ? Environment.MachineName : "UNKNOWN", out uid);
            AuthenticationToken t = new AuthenticationToken(authStore, sid, sk, uid);

            Attach(t);

            if (CurrentUserToken == null)
            {
                CurrentUserToken = t;
            }

            return t;
        }

        #region Certificate Auth

        public static AuthenticationToken AuthenticateWithCertificate(IAuthentication authStore)
        {
            // Picks the local certificate whose subject matches the client certificate name. The
            // store's response is unpacked with ExtractData and an EncryptionCertificateManager
            // before it is deserialized.
            X509Certificate2 certificate = CryptoHelper.FindLocalCertificate(new CertificateFilter(CertificateDistinguishedNameHelper.GetMyClientCertificateSubjectName()));

            byte[] responseBytes = authStore.AuthenticateCertificate(new CertificateAuthenticationInfo { CertificateRawData = certificate.RawData, UserLocation = Environment.MachineName }).ToMemoryStream().ExtractData(new EncryptionCertificateManager());

            // The server writes the result with the serialization extensions (Serialize) unless the client asks for the legacy form.
            AuthenticationResult uid = responseBytes.Deserialize() as AuthenticationResult;
            if (uid == null)
            {
                throw new Exceptions.AuthenticationException("The authentication response was not properly understood.");
            }

            Guid sid = authStore.GetAuthenticatingSystemID();
            AuthenticationToken t = new AuthenticationToken(authStore, sid, uid.SecurityKey, uid.UserInformation);

            Attach(t);

            if (CurrentUserToken == null)
            {
                CurrentUserToken = t;
            }

            return t;
        }

        public static byte[] BeginAuthenticateWithCertificate(IAuthentication authStore, X509Certificate2 certificate)
        {
            return authStore.AuthenticateCertificate(new CertificateAuthenticationInfo { CertificateRawData = certificate.RawData, UserLocation = Environment.MachineName });
        }

        /// <summary>
        /// Second half of the split certificate sign-in, after BeginAuthenticateWithCertificate
        /// returns the raw response. Data is deserialized exactly as given, without the ExtractData
        /// step AuthenticateWithCertificate applies. A null or wrongly typed result throws;
        /// otherwise the token is built, attached and possibly made current like the other paths.
        /// </summary>
        public static AuthenticationToken EndAuthenticateWithCertificate(IAuthentication authStore, byte[] data)
        {
            AuthenticationResult uid = data.Deserialize() as AuthenticationResult;
            if (uid == null)
            {
                throw new Exceptions.AuthenticationException("The authentication response was not properly understood.");
            }


            Guid sid = authStore.GetAuthenticatingSystemID();
            AuthenticationToken t = new AuthenticationToken(authStore, sid, uid.SecurityKey, uid.UserInformation);

            Attach(t);

            if (CurrentUserToken == null)
            {
                CurrentUserToken = t;
            }

            return t;
        }

        #endregion

        /// <summary>
        /// Ends the token's session without losing another token's key. If the context holds a
        /// different key for the same system, that key is saved and restored after the store's
        /// LogOut; otherwise this token's key stays attached afterwards. CurrentUserToken is
        /// cleared only for the same instance, since AuthenticationToken declares no Equals. Store
        /// errors are swallowed, so local state is cleared even when the server fails.
        /// </summary>
        public static void LogOut(AuthenticationToken token)
        {
            bool skSaved = false;
            string sk = Meltavex.Remote.Client.RemotingHelper.GetContextData(GetSystemCallContextName(token.SystemID));
            if (sk != null && !sk.Equals(token.SecurityKey))
            {
                skSaved = true;
            }

            ValidateCallContext(token);

            Attach(token);

            if (token.Equals(CurrentUserToken))
            {
                CurrentUserToken = null;
            }

            try
            {
                token.AuthenticationStore.LogOut();
            }
            catch (Exception) { }

            if(skSaved)
            {
                Meltavex.Remote.Client.RemotingHelper.SetContextData(GetSystemCallContextName(token.SystemID), sk);
            }
        }

        /// <summary>
        /// Asks the store to record activity and returns the DateTime it reports, which
        /// GetExpiration treats as the expiry. LastValid is stamped with local time only after the
        /// store call succeeds, so a failing call leaves IsValid's previous value in place.
        /// </summary>
        public static DateTime ReportActivity(AuthenticationToken token)
        {
            ValidateCallContext(token);

            DateTime lastActivity = token.AuthenticationStore.ReportActivity();
            token.LastValid = DateTime.Now;

            return lastActivity;
        }

        public static void Validate(AuthenticationToken token)
        {
            ReportActivity(token);
        }

        /// <summary>
        /// Never throws: any exception gives false. Unless forceCurrent is set, a token confirmed
        /// within the last minute is accepted without a server call. For example, with LastValid at
        /// 10:00:30, a check at 10:01:00 returns true at once. A check at 10:01:31 goes to the
        /// store and refreshes LastValid.
        /// </summary>
        public static bool IsValid(AuthenticationToken token, bool forceCurrent)
        {
            try
            {
                ValidateCallContext(token);

                if (!forceCurrent && token.LastValid > DateTime.Now - TimeSpan.FromMinutes(1))
                {
                    return true;
                }

                Validate(token);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the same server call as ReportActivity, so reading the expiry also counts as
        /// activity and refreshes LastValid.
        /// </summary>
        public static DateTime GetExpiration(AuthenticationToken token)
        {
            DateTime expiry = ReportActivity(token);

            return expiry;
        }

        /// <summary>
        /// Throws AuthenticationException when the slot is null or empty, for example after
        /// ClearSecurityKey passed null as the key.
        /// </summary>
        public static string GetSecurityKey(Guid authenticatingSystemID)
        {
            string sk = Meltavex.Remote.Client.RemotingHelper.GetContextData(GetSystemCallContextName(authenticatingSystemID));
            if (string.IsNullOrEmpty(sk))
            {
                throw new Exceptions.AuthenticationException("No security key was found.");
            }

            return sk;
        }

        public static Guid GetAuthenticationTicket(AuthenticationToken token)
        {
            return token.AuthenticationStore.GetAuthenticationTicket();
        }

        /// <summary>
        /// The name under which the security key for the authenticating system is kept in the call context.
        /// </summary>
        public static string GetSystemCallContextName(Guid systemID)
        {
            // Guid.ToString() gives the default hyphenated 36-character form. Attach,
            // GetSecurityKey, ValidateCallContext and LogOut all build the slot name here, so they
            // reach the same slot.
            return SecurityKeyPrefix + systemID.ToString();
        }

        public static void Attach(AuthenticationToken token)
        {
            Attach(token.SystemID, token.SecurityKey);
        }

        public static void Attach(Guid systemID, string key)
        {
            Meltavex.Remote.Client.RemotingHelper.SetContextData(GetSystemCallContextName(systemID), key);
        }

        public static void ClearSecurityKey(Guid systemID)
        {
            Attach(systemID, null);
        }

        /// <summary>
        /// Re-attaches the token's key only when the slot is empty or holds another key, such as
        /// after a different token for the same system was attached.
        /// </summary>
        private static void ValidateCallContext(AuthenticationToken token)
        {
            string sk = Meltavex.Remote.Client.RemotingHelper.GetContextData(GetSystemCallContextName(token.SystemID));
            if (string.IsNullOrEmpty(sk) || !sk.Equals(token.SecurityKey))
            {
                AuthenticationHelper.Attach(token);
            }
        }

        #endregion
    }
}
