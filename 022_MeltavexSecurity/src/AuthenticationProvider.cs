/*
 * Authenticates callers by authentication ticket, Active Directory or Windows logon, LDAP bind,
 * stored password, limited-use token, OpenID Connect access token or client certificate, and keeps
 * the resulting sessions alive. Each path resolves a user and calls a stored-procedure wrapper on
 * InternalSecurityContext that yields at most one UserSessionData row, where no row means failure.
 * A row goes to CompleteAuthenticationAsync, which checks licensing, builds the SecurityKey and
 * audit entry, and returns an AsyncAuthenticationResult. Most paths then record activity with an
 * expiry from the role-based timeout; the certificate path instead returns the result serialized
 * and encrypted. Synchronous interface members block on their async versions. A static per-session
 * timeout cache, cleared every five minutes under one lock, is shared by all instances and
 * threads.
 */
using Microsoft.EntityFrameworkCore;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Json.LimitedUseParameters;
using Meltavex.Remote.Client;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Exceptions;
using Meltavex.Security.Implementation;
using Meltavex.Security.Server.InternalInterfaces;
using Meltavex.Utilities;
using Meltavex.Utilities.Cryptography;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.DirectoryServices.Protocols;
using Meltavex.Utilities.Extensions;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using Meltavex.Configuration;
using Meltavex.Configuration.Authentication;
using Meltavex.Remote;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Meltavex.Json.EForms;

namespace Meltavex.Security
{
    /// <summary>
    /// Authenticates users by any of the supported mechanisms.
    /// </summary>
    public class AuthenticationProvider : IAuthenticationInternal, IAuthentication
    {
        private const int _MinLimitedUseTokenKeyLength = 25;

        #region Static

        /// <summary>
        /// The <see cref="IAuthenticationInternal"/> instance.
        /// </summary>
        public static IAuthenticationInternal Current = new AuthenticationProvider();
        /// <summary>
        /// Returned by GetExpirationAsync for system sessions in place of the session's own expiry.
        /// </summary>
        private static readonly DateTime _SystemExpiration = DateTime.MaxValue.ToUniversalTime();

        /// <summary>
        /// Gets or sets the timeout value for system sessions.
        /// </summary>
        private static TimeSpan _SystemExpirationTimeOut = TimeSpan.FromMinutes(60.1);

        /// <summary>
        /// Gets or sets the reporting interval for a system to maintain its authentication.
        /// </summary>
        public static TimeSpan SystemReportActivityInterval = TimeSpan.FromMinutes(20);
        
        /// <summary>
        /// Maps a session ID to its largest role session timeout in minutes. Every timeout lookup
        /// reads and writes it, always under _MaxTimeoutCacheLock, because lookups can run on many
        /// threads at once.
        /// </summary>
        private static readonly Dictionary<Guid, int> _MaxTimeoutCache = new Dictionary<Guid, int>();
        private static readonly object _MaxTimeoutCacheLock = new Object();
        /// <summary>
        /// Local-clock time at which the whole timeout cache is next discarded. The first lookup
        /// after this moment clears every entry and pushes the time five minutes ahead, so a
        /// changed role timeout reaches sessions within about five minutes.
        /// </summary>
        private static DateTime _NextCacheReadTime = DateTime.Now.AddMinutes(5);
        
        /// <summary>
        /// Configures the security layer to authenticate against a remote host.
        /// This method will keep the port from the current connection string the same.
        /// </summary>
        /// <param name="remoteHost">The host name where the remote instance of the web site resides.</param>
        [Obsolete]
        public static void ConfigureSecurityForRemoteHost(string remoteHost)
        {
            // Reads the product's current connection string only to learn its port; the host is
            // replaced by the overload below.
            var builder = new DbConnectionStringBuilder { ConnectionString = new Common.Configuration.ProductSettings().ConnectionString };
            // 5432 is the standard PostgreSQL port, used when the connection string names no Port.
            // int.Parse throws if the stored Port is not a number.
            int remotePort = 5432;
            if (builder.ContainsKey("Port"))
                remotePort = int.Parse(builder["Port"].ToString());
            ConfigureSecurityForRemoteHost(remoteHost, remotePort);
        }

        /// <summary>
        /// Configures the security layer to authenticate against a remote host.
        /// </summary>
        /// <param name="remoteHost">The host name where the remote instance of the web site resides.</param>
        /// <param name="remotePort">The port number on that host to connect to.</param>
        [Obsolete]
        public static void ConfigureSecurityForRemoteHost(string remoteHost, int remotePort)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = new Common.Configuration.ProductSettings().ConnectionString };
            // The port is only replaced when the string already has a Port entry and the given
            // port is positive, so passing 0 or -1 keeps the existing port.
            if (builder.ContainsKey("Port") && remotePort > 0)
                builder["Port"] = remotePort.ToString();
            // The host is written to whichever of "Host" or "Data Source" exists, checked in that
            // order; a string with neither cannot be redirected and the method throws.
            if (builder.ContainsKey("Host"))
                builder["Host"] = remoteHost;
            else if (builder.ContainsKey("Data Source"))
                builder["Data Source"] = remoteHost;
            else
                throw new NotSupportedException("Unable to set the remote host because no suitable entry exists in the pre-existing connection string to put it.");
            // Stores the rewritten string in a static, so every later InternalSecurityContext in
            // the process uses the remote host.
            InternalSecurityContext.SecurityConnectionString = builder.ConnectionString;
        }
        
        /// <summary>
        /// Gets or sets the <see cref="JWTValidator"/> of the server. Without a valid instance, access token authentication will fail.
        /// </summary>
        public static JWTValidator JwtValidator { get; set; }

        /// <summary>
        /// Gets or sets the instance of a legacy <see cref="IInternalBinarySerializer"/> for java serialization compatibility.
        /// </summary>
        public static IInternalBinarySerializer LegacyBinarySerializer { get; set; }
        #endregion

        #region IAuthenticationInternal
        /// <inheritdoc/>
        [SuppressMessage("Security", "CA5379:Do Not Use Weak Key Derivation Function Algorithm", Justification = "<Pending>")]
        AuthenticationToken IAuthenticationInternal.AuthenticateService()
        {
            // The token is built against Current, the static instance, even when this method runs
            // on another instance.
            var auth = Current;
            var domain = System.Environment.MachineName;
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            if (entry != null)
                System.Diagnostics.Trace.WriteLine("Authenticating service from " + entry.Location + " for " + entry.FullName);
            // The service authenticates as the Windows account the process runs under; an
            // unauthenticated identity stops here before any database work.
            var windowsIdentity = WindowsIdentity.GetCurrent();
            if (!windowsIdentity.IsAuthenticated)
                throw new InvalidUserException("The Windows identity has not been authenticated.");
            var userName = windowsIdentity.Name;
            var sid = windowsIdentity.User;
            // The SID is copied into its binary form and then turned into a string by
            // Win32.GetSidAsString, the same string form the AD path uses to find users by
            // security identifier.
            var msid = new byte[sid.BinaryLength];
            sid.GetBinaryForm(msid, 0);
            // Passes isSystem true and the machine name as the location, so the session gets the
            // fixed system expiry rather than a role timeout and skips license validation. The
            // async call is blocked on.
            var userToken = AuthenticateADAsync(userName, Win32.GetSidAsString(msid), domain, true).ConfigureAwait(false).GetAwaiter().GetResult().ToAuthenticationToken(auth);
            // The token is attached for the current caller, and also becomes the process-wide
            // CurrentUserToken only when none was set, so an earlier token is not replaced.
            AuthenticationHelper.Attach(userToken);
            if (AuthenticationHelper.CurrentUserToken == null)
                AuthenticationHelper.CurrentUserToken = userToken;
            return userToken;
        }
        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether or not to validate the product's license for sessions logging in.
        /// </summary>
        public bool ShouldValidateLicense { get; set; } = true;

        #region IAuthentication
        internal AuthenticationProvider()
        {
        }

        /// <summary>
        /// Both Guid overloads only forward to the limited-use token data provider.
        /// </summary>
        string IAuthentication.GetSecurityChallengeDescription(Guid credential) =>
            ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).GetSecurityChallengeDescription(credential);

        async Task<string> IAuthentication.GetSecurityChallengeDescriptionAsync(Guid credential) =>
            await ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).GetSecurityChallengeDescriptionAsync(credential)
                .ConfigureAwait(false);

        string IAuthentication.GetSecurityChallengeDescription(string encryptedGuid, string salt)
        {
            bool valid;
            // The Guid arrives encrypted with the configured encryption key and the given salt.
            // The validity flag is not examined; Guid.Parse below throws FormatException if the
            // decrypted text is not a Guid.
            var plainGuid = Encryption.Decrypt(encryptedGuid, SecuritySettingsProvider.Current.EncryptionKey, Encryption.StringToByte(salt), out valid);
            return ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).GetSecurityChallengeDescription(Guid.Parse(plainGuid));
        }

        async Task<string> IAuthentication.GetSecurityChallengeDescriptionAsync(string encryptedGuid, string salt)
        {
            bool valid;
            // Same decryption as the synchronous overload, then the awaited lookup.
            var plainGuid = Encryption.Decrypt(encryptedGuid, SecuritySettingsProvider.Current.EncryptionKey, Encryption.StringToByte(salt), out valid);
            return await ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).GetSecurityChallengeDescriptionAsync(Guid.Parse(plainGuid))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Looks the challenge up by the token's key string rather than by its Guid.
        /// </summary>
        string IAuthentication.GetSecurityChallengeDescription(string key) =>
            ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).GetSecurityChallengeDescription(key);

        async Task<string> IAuthentication.GetSecurityChallengeDescriptionAsync(string key) =>
            await ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).GetSecurityChallengeDescriptionAsync(key)
                .ConfigureAwait(false);

        string IAuthentication.Authenticate(MeltavexUserCredentials credentials, string userLocation, out AuthenticatedUserInformation userInformation)
        {
            // Blocks on the async dispatcher and splits its result into the out parameter and the
            // returned security key string.
            var result = AuthenticateAsync(credentials, userLocation).ConfigureAwait(false).GetAwaiter().GetResult();
            userInformation = result.UserInformation;
            return result.SecurityKey;
        }

        async Task<AsyncAuthenticationResult> IAuthentication.AuthenticateAsync(MeltavexUserCredentials credentials, string userLocation)
            => await AuthenticateAsync(credentials, userLocation).ConfigureAwait(false);

        /// <summary>
        /// Authenticates a user based on provided <paramref name="accessToken"/> from an OpenID Connect provider.
        /// </summary>
        /// <remarks>By default, only Azure Active Directory is supported.</remarks>
        /// <param name="accessToken">An un-trusted <see langword="string"/> representing a JSON Web Token (JWT) access token.</param>
        /// <param name="userLocation">The machine name of the location the user is authenticating from.</param>
        /// <returns>An <see cref="AsyncAuthenticationResult"/> for the authenticated user.</returns>
        public AsyncAuthenticationResult AuthenticateJWT(string accessToken, string userLocation)
            => AuthenticateJwtAsync(accessToken, userLocation).ConfigureAwait(false).GetAwaiter().GetResult();

        
        /// <summary>
        /// Authenticates a user.
        /// </summary>
        /// <param name="credentials">The user's credentials.</param>
        /// <param name="userLocation">The location that the user is trying to log on at.</param>
        private async Task<AsyncAuthenticationResult> AuthenticateAsync(MeltavexUserCredentials credentials, string userLocation)
        {
            // Credential kinds are tested in a fixed order: ticket, then AD, then limited-use,
            // then user name and password. A credentials object with several flags set takes the
            // first matching branch.
            try
            {
                // For a ticket, Evidence holds the ticket Guid's bytes; new Guid(byte[]) requires
                // exactly 16 bytes and throws otherwise.
                if (credentials.IsAuthenticationTicket)
                {
                    return await AuthenticateAsync(new Guid(credentials.Evidence), userLocation)
                        .ConfigureAwait(false);
                }
                if (credentials.ADAuthentication)
                {
                    // The MFA check runs for AD and password logins only; ticket and limited-use
                    // logins are not subject to it.
                    await CheckMfaStateSettingAsync(credentials.UserName)
                        .ConfigureAwait(false);
                    // For AD logins Evidence carries the binary SID, converted to its string form
                    // before lookup.
                    var userSecurityIdentifier = Win32.GetSidAsString(credentials.Evidence);
                    return await AuthenticateADAsync(credentials.UserName, userSecurityIdentifier, userLocation, credentials.IsSystem)
                        .ConfigureAwait(false);
                }
                else if (credentials.IsLimitedUseToken)
                {
                    // Evidence bytes take precedence over the encrypted Guid. When neither is
                    // present, Guid.Empty is passed on together with credentials.Key.
                    var limitedUseToken = Guid.Empty;
                    if (credentials.Evidence != null && credentials.Evidence.Length > 0)
                        limitedUseToken = new Guid(credentials.Evidence);
                    else if (!String.IsNullOrWhiteSpace(credentials.EncryptedGUID) && !String.IsNullOrWhiteSpace(credentials.Salt))
                    {
                        bool validEncryption;
                        // Decrypts with the configured key and the credential's salt; the
                        // resulting text must be a valid Guid or the Guid constructor throws.
                        limitedUseToken = new Guid(Encryption.Decrypt(credentials.EncryptedGUID, SecuritySettingsProvider.Current.EncryptionKey, Encryption.StringToByte(credentials.Salt), out validEncryption));
                    }
                    
                    return await AuthenticateForLimitedUseAsync(limitedUseToken, credentials.Key, userLocation, credentials.UserResponse)
                        .ConfigureAwait(false);
                }
                else
                {
                    await CheckMfaStateSettingAsync(credentials.UserName)
                        .ConfigureAwait(false);
                    return await AuthenticateAsync(credentials.UserName, credentials.Evidence, userLocation, credentials.AllowExpiredPasswords)
                        .ConfigureAwait(false);
                }
            }
            catch (InvalidUserOrPasswordException ex)
            {
                // Only password-path failures write a "Login Failed" audit entry, recording "none"
                // when no user name was supplied. AD and limited-use failures go to the trace
                // output only.
                if (!credentials.ADAuthentication && !credentials.IsLimitedUseToken)
                    Logging.Default.Audit("Login Failed", userName: credentials.UserName ?? "none", context: new LoggingContext.MachineContext { MachineName = userLocation });
                else
                {
                    System.Diagnostics.Trace.WriteLine($"Authentication:  AD Login Exception ={ex.Message} at ");
                    System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                }
                // Rethrows the original exception with its stack trace intact after logging.
                throw;
            }
        }

        private async Task<AsyncAuthenticationResult> AuthenticateJwtAsync(string accessToken, string userLocation)
        {
            // A missing validator is reported to the caller with the same message as a bad token,
            // so callers cannot tell configuration errors from rejected tokens; the verbose log
            // records the real cause.
            if (JwtValidator == null)
            {
                Logging.Default.Verbose("JWT Validator has not been configured. It must be initialized during service start-up.");
                throw new InvalidCredentialTypeException("The provided access token is invalid.");
            }

            // Signature and claim checks happen inside JWTValidator; only a valid result with an
            // authenticated identity continues.
            var validationResult = await JwtValidator.ValidateTokenAsync(accessToken)
                .ConfigureAwait(false);
            if (!validationResult.IsValid)
                throw new InvalidCredentialTypeException("The provided access token is invalid.");
            if (!validationResult.ClaimsIdentity.IsAuthenticated)
                throw new InvalidUserException("The provided access token has not been authenticated.");

            // The user name comes from the "preferred_username" claim, falling back to
            // "unique_name". The object identifier from "oid" is the key used to find the local
            // user.
            var userName = validationResult.ClaimsIdentity.FindFirst("preferred_username")?.Value
                ?? validationResult.ClaimsIdentity.FindFirst("unique_name")?.Value;
            var givenName = validationResult.ClaimsIdentity.FindFirst("given_name")?.Value;
            var familyName = validationResult.ClaimsIdentity.FindFirst("family_name")?.Value;
            var objectId = validationResult.ClaimsIdentity.FindFirst("oid")?.Value;

            if (String.IsNullOrWhiteSpace(userName))
                throw new InvalidUserException("The provided access token did not specify a user name.");
            if (String.IsNullOrWhiteSpace(objectId))
                throw new InvalidUserException("The provided access token did not specify an object identifier.");

            var userManager = UserDataProvider.Current;
            var roleManager = RoleDataProvider.Current;
            var user = await userManager.GetUserByOIDAsync(objectId)
                .ConfigureAwait(false);
            var sessionRoles = new List<RoleInfo>();
            // Token role claims use underscores where local role names use spaces, so a claim
            // "Lab_Manager" is compared as "Lab Manager", case-insensitively. The sequence is lazy
            // and is re-read by each Any call below.
            var tokenRoles = validationResult.ClaimsIdentity.FindAll("roles").Select(r => r.Value.Replace('_', ' '));

            // No local user has this object identifier, so one is created from the token, which
            // then needs both name claims.
            if (user == null)
            {
                if (String.IsNullOrWhiteSpace(givenName) || String.IsNullOrWhiteSpace(familyName))
                    throw new InvalidUserException("The provided access token did not specify the user's given name.");

                // Session roles are the local roles whose names match a token role; token roles
                // with no local match are ignored.
                foreach (var role in roleManager.GetRoles())
                {
                    if (tokenRoles.Any(r => string.Equals(role.RoleName, r, StringComparison.InvariantCultureIgnoreCase)))
                        sessionRoles.Add(role);
                }

                // A token that matches no local role cannot create a user; the unmatched token
                // roles are attached to the exception's Data under "TokenRoles" for diagnosis.
                if (sessionRoles.Count == 0)
                    throw new InvalidUserException("The provided access token did not specify any valid roles.") { Data = { ["TokenRoles"] = string.Join(",", tokenRoles) } };

                // Creates the user, authorizes it and assigns the matched roles in that order, so
                // the session created below sees the new roles.
                var createdUser = await userManager.CreateVerifiedUserAsync(userName, givenName, familyName, objectId)
                    .ConfigureAwait(false);
                await userManager.AuthorizeUserAsync(createdUser.UserID, true);
                await userManager.UpdateVerifiedUserRolesAsync(createdUser.UserID, sessionRoles, Array.Empty<RoleInfo>())
                    .ConfigureAwait(false);
                user = createdUser;
                Logging.Default.Audit("User Created", "User " + userName + " created via OIDC authentication.", userName, new LoggingContext.MachineContext { MachineName = userLocation });
            }
            else
            {
                // For an existing user, the token's roles are the source of truth. sessionRoles
                // starts as the current roles, loses those the token lacks and gains token roles
                // not yet held.
                var currentRoles = userManager.GetRoles(user.UserID);
                var addedRoles = new List<RoleInfo>();
                var removedRoles = new List<RoleInfo>();
                sessionRoles.AddRange(currentRoles);

                // Example: current roles A and B, token roles B and C. A is removed, B stays, C is
                // added, and the session gets B and C.
                foreach (var role in currentRoles)
                {
                    if (!tokenRoles.Any(r => string.Equals(role.RoleName, r, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        removedRoles.Add(role);
                        sessionRoles.Remove(role);
                    }
                }

                foreach (var role in roleManager.GetRoles())
                {
                    // Token matching is case-insensitive, but the already-held test compares
                    // RoleName exactly.
                    if (tokenRoles.Any(r => string.Equals(role.RoleName, r, StringComparison.InvariantCultureIgnoreCase))
                        && !currentRoles.Any(r => r.RoleName == role.RoleName))
                    {
                        addedRoles.Add(role);
                        sessionRoles.Add(role);
                    }
                }

                // The database is only written when the role set changed, and an unauthorized user
                // is authorized first so the role update and session creation can succeed.
                if (addedRoles.Count > 0 || removedRoles.Count > 0)
                {
                    if (!await userManager.IsUserAuthorizedAsync(user.UserID))
                        await userManager.AuthorizeUserAsync(user.UserID, true);
                    await userManager.UpdateVerifiedUserRolesAsync(user.UserID, addedRoles, removedRoles)
                        .ConfigureAwait(false);
                }
            }

            // Common session-creation tail: stored procedure, failure diagnosis,
            // CompleteAuthenticationAsync, then an activity report that sets the session's expiry.
            Logging.Default.Verbose("Creating session for user.", userName, ProductDataProvider.ProductName, userLocation);
            UserSessionData userSessionInfo = null;
            using (var context = new InternalSecurityContext())
            {
                // Passes the user, product, object identifier, location, a time two minutes ahead
                // and the IDs of the session roles chosen above.
                var resultSet = await context.UsersAuthenticateOidcWithRolesAsync(user.UserID, ProductDataProvider.ProductID, objectId, userLocation, DateTime.UtcNow.AddMinutes(2), sessionRoles.Select(r => r.RoleID).ToArray())
                    .ConfigureAwait(false);
                userSessionInfo = resultSet.SingleOrDefault();
            }

            // No session row does not say why, so the cause is narrowed afterwards: not authorized
            // for the product is tested before locked, and anything else becomes a generic
            // failure.
            if (userSessionInfo == null)
            {
                if (!await userManager.IsUserAuthorizedAsync(user.UserID, ProductDataProvider.ProductName).ConfigureAwait(false))
                {
                    System.Diagnostics.Trace.WriteLine("Authentication:  " + userName + " is not authorized for the product.");
                    throw new UserNotAuthorizedForProductException(userName);
                }
                if (await userManager.IsUserLockedAsync(user.UserID).ConfigureAwait(false))
                {
                    System.Diagnostics.Trace.WriteLine("Authentication:  Account for " + userName + " is locked.");
                    throw new UserAccountIsLockedException();
                }
                System.Diagnostics.Trace.WriteLine("Authentication:  Unable to create session for " + userName + ".");
                throw new AuthenticationException("Authentication failed. Unable to create session.");
            }

            // License and role-limit checks run inside CompleteAuthenticationAsync; a role limit
            // failure there ends the new session before the exception propagates.
            var response = await CompleteAuthenticationAsync(userSessionInfo, userLocation, false)
                .ConfigureAwait(false);
            // The session's inactivity window is the largest timeout among its roles. With roles
            // timing out at 30 and 90 minutes, the expiry recorded below is now plus 90 minutes.
            var activeSessionMinutes = await GetMaxSessionTimeoutBySessionIdAsync(userSessionInfo.SessionID)
                .ConfigureAwait(false);
            var activeSessionMinutesExpiration = DateTime.UtcNow.AddMinutes(activeSessionMinutes);
            using var reportAciveSessionContext = new InternalSecurityContext();
            await reportAciveSessionContext.ActiveSessionsReportActivityAsync(userSessionInfo.SessionID, activeSessionMinutesExpiration)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Name-and-password login. Users flagged for AD try directory authentication first and
        /// fall back to the stored password when that returns an incomplete result.
        /// </summary>
        private async Task<AsyncAuthenticationResult> AuthenticateAsync(string userName, byte[] evidence, string ipAddress, bool allowExpiredPasswords)
        {
            var allowPasswordExpiration = false;

            // 1) Does the user exist in TELBEVEX?
            // 2) If so, is the user an ActiveDirectory user?
            //    2A) Yes - try Active Directory Login.
            //    2B) No  - throw invalid user exception
            // 3) Authentication Successful, so create the security token and set the culture.
            Logging.Default.Verbose("Getting user data for authentication.", userName);
            UserAuthenticationData userAuthData;
            using (var context = new InternalSecurityContext())
            {
                // The authentication query returns at most one row per user name; SingleOrDefault
                // throws if the name matches more than one.
                var userQuery = await context.UsersSelectForAuthenticationAsync(userName)
                    .ConfigureAwait(false);
                userAuthData = userQuery.SingleOrDefault();
            }
            if (userAuthData == null) // 1) user does not exist
                throw new InvalidUserException();
            if (userAuthData.UseADAuthentication) // 2A) user was set up for AD authentication
            {
                // TryADAuthenticationForExistingUserAsync throws on a rejected directory login, so
                // the fall-through below only happens when it returns a result missing its key or
                // user information.
                var token = await TryADAuthenticationForExistingUserAsync(userName, evidence, ipAddress, userAuthData)
                    .ConfigureAwait(false);
                if (token != null && !string.IsNullOrEmpty(token.SecurityKey) && token.UserInformation != null)
                {
                    // 3) Authentication Successful, so create the security token and record user activity.
                    return token;
                }
            }
            // 2B) user is not an AD user...
            var passwordSalt = userAuthData.PasswordSalt == null ? null : Encryption.StringToByte(userAuthData.PasswordSalt);
            // The supplied password bytes are encoded with the user's stored format and salt, a
            // null salt when none is stored, so the stored procedure can compare encodings instead
            // of plain text.
            var passwordMessage = new EncodingHelper(SecuritySettingsProvider.Current).EncodeData(evidence, (int)userAuthData.PasswordFormat, passwordSalt);
            Logging.Default.Verbose("Authenticating Meltavex custom user.", userName, ProductDataProvider.ProductID, ipAddress, DateTime.UtcNow.AddMinutes(2));
            UserSessionData userSessionInfo;
            using (var userContext = new InternalSecurityContext())
            {
                // The stored procedure does the password comparison and opens a session only on a
                // match.
                var result = await userContext.UsersAuthenticateCustomAsync(userAuthData.UserID, ProductDataProvider.ProductID, passwordMessage, ipAddress, DateTime.UtcNow.AddMinutes(2))
                    .ConfigureAwait(false);
                userSessionInfo = result.SingleOrDefault();
            }

            // As on the other paths, product authorization is checked before lockout, and the
            // remaining case is reported as a wrong user name or password.
            if (userSessionInfo == null)
            {
                var userManager = UserDataProvider.Current;
                if (!userManager.IsUserAuthorized(userAuthData.UserID, ProductDataProvider.ProductName))
                    throw new UserNotAuthorizedForProductException(userName);
                if (userManager.IsUserLocked(userAuthData.UserID))
                    throw new UserAccountIsLockedException();
                throw new InvalidUserOrPasswordException();
            }

            // If we get to here without an exception being thrown, then everything worked and
            // we've got a user stored procedure output.

            // 3) Authentication Successful, so create the security token and set the culture.
            // but first, we need a current password
            if (userAuthData.PasswordRequiresChange && !allowPasswordExpiration)
            {
                // The session was already opened by the stored procedure, so it is logged out
                // before PasswordHasExpiredException reaches the caller.
                await UndoLoginAsync(userSessionInfo.SessionID)
                    .ConfigureAwait(false);
                throw new PasswordHasExpiredException();
            }

            // Only after the password-age check does the session get licensing checks and an audit
            // entry.
            var response = await CompleteAuthenticationAsync(userSessionInfo, ipAddress, false)
                .ConfigureAwait(false);
            var activeSessionMinutes = await GetMaxSessionTimeoutBySessionIdAsync(userSessionInfo.SessionID)
                .ConfigureAwait(false);
            var activeSessionMinutesExpiration = DateTime.UtcNow.AddMinutes(activeSessionMinutes);
            using var context2 = new InternalSecurityContext();
            await context2.ActiveSessionsReportActivityAsync(userSessionInfo.SessionID, activeSessionMinutesExpiration)
                .ConfigureAwait(false);

            return response;
        }

        private async Task<AsyncAuthenticationResult> TryADAuthenticationForExistingUserAsync(string fullLoginName, byte[] evidence, string ipAddress, UserAuthenticationData userAuthData)
        {
            var fullNameParts = fullLoginName.Split('\\');
            string fromADDomain = null;
            string userName = null;
            var defaultDomain = userAuthData.Domain;
            if (fullNameParts.Length == 1)
                userName = fullNameParts[0];
            else if (fullNameParts.Length > 1)
            {
                fromADDomain = fullNameParts[0];
                userName = fullNameParts[1];
            }

            // An LDAP user whose stored domain is blank or the literal "LDAP" accepts whatever
            // domain was typed, so the check below cannot reject it.
            if (userAuthData.IsLdapUser && (String.IsNullOrWhiteSpace(defaultDomain) || defaultDomain.Equals("LDAP", StringComparison.InvariantCultureIgnoreCase)) && !String.IsNullOrWhiteSpace(fromADDomain))
                defaultDomain = fromADDomain;

            // A typed domain that differs from the user's domain, ignoring case, is rejected
            // outright. "CORP\jdoe" for a user stored under domain SALES fails here.
            if (!String.IsNullOrWhiteSpace(fromADDomain) && !fromADDomain.Equals(defaultDomain, StringComparison.InvariantCultureIgnoreCase))
                throw new InvalidUserException();

            // LDAP users are checked against the configured LDAP servers; all others go through a
            // Windows logon.
            if (userAuthData.IsLdapUser)
                return await AttemptLdapLoginAndADAuthenticationAsync(userName, defaultDomain, evidence, ipAddress)
                    .ConfigureAwait(false);
            
            return await AttemptWinLoginAndADAuthenticationAsync(userName, defaultDomain, evidence, ipAddress)
                .ConfigureAwait(false);
        }

        private async Task<AsyncAuthenticationResult> AttemptWinLoginAndADAuthenticationAsync(string userName, string domain, byte[] evidence, string ipAddress)
        {
            // Starts as IntPtr.Zero so the finally block closes something defined even when
            // LogonUser fails before filling it.
            var handle = IntPtr.Zero;
            try
            {
                string identityName;
                string securityId = null;
                Logging.Default.Verbose("Attempting to create a user token for user.", domain + "\\" + userName);
                // The password bytes are decoded as UTF-16, so clients must send Encoding.Unicode
                // bytes. A network logon only checks the credentials and yields a token, and
                // failure becomes InvalidUserOrPasswordException.
                if (!Win32.LogonUser(userName, domain, Encoding.Unicode.GetString(evidence), Win32.LogonType.LOGON32_LOGON_NETWORK, Win32.LogonProvider.LOGON32_PROVIDER_DEFAULT, ref handle))
                    throw new InvalidUserOrPasswordException();

                Logging.Default.Verbose("Creating a WindowsIdentity with the user token.", userName);
                using (var wid = new WindowsIdentity(handle))
                {
                    identityName = wid.Name;
                    securityId = wid.User?.ToString() ?? String.Empty;
                }
                // isSystem is false: interactive logins never get system sessions.
                return await AuthenticateADAsync(identityName, securityId, ipAddress, false)
                    .ConfigureAwait(false);
            }
            finally { Win32.CloseHandle(handle); }
        }

        private async Task<AsyncAuthenticationResult> AttemptLdapLoginAndADAuthenticationAsync(string userName, string domain, byte[] evidence, string ipAddress)
        {
            string actualUserName;
            try
            {
                Logging.Default.Verbose("Attempting to authenticate user with configured LDAP servers.", userName);
                // The domain is not sent to the LDAP servers; only the bare user name and the
                // password bytes are checked.
                var userAuthenticated = await LdapAdministrationProvider.Current.AuthenticateUserAsync(userName, null, evidence)
                    .ConfigureAwait(false);

                if (!userAuthenticated)
                    throw new InvalidUserOrPasswordException();
                    
                actualUserName = String.IsNullOrWhiteSpace(domain) ? userName : $"{domain}\\{userName}";
            }
            catch (Exception ex)
            {
                // Any failure, including server errors and the rejection thrown just above,
                // reaches callers as InvalidUserOrPasswordException with the cause as its inner
                // exception.
                throw new InvalidUserOrPasswordException(ex);
            }
            // No SID is known from an LDAP bind, so the user must be found by name.
            return await AuthenticateADAsync(actualUserName, null, ipAddress, false)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Finds the local user for a directory identity, opens a Windows-style session and records
        /// activity. The service login, Windows logon, LDAP bind and AD-credential paths all end
        /// here.
        /// </summary>
        private async Task<AsyncAuthenticationResult> AuthenticateADAsync(string fullUserName, string securityID, string userLocation, bool isSystem)
        {
            var um = UserDataProvider.Current;
            // Same backslash split as TryADAuthenticationForExistingUserAsync: one part is a bare
            // user name, two or more give domain and user from the first two parts.
            var delimiterLocation = fullUserName.Split('\\');
            string userName = null;
            string domain = null;

            if (delimiterLocation.Length == 1)
                userName = delimiterLocation[0];
            else if (delimiterLocation.Length > 1)
            {
                domain = delimiterLocation[0];
                userName = delimiterLocation[1];
            }

            System.Diagnostics.Trace.WriteLine($"Authentication:  Authenticating for {fullUserName}, username = {userName}, domain = {domain ?? "null"}, securityid = {securityID ?? "null"}, userlocation = {userLocation ?? "null"}, issystem = {isSystem}");

            // Lookups run in order: by full name, user name and domain; then by SID when one is
            // known, which finds users who signed in with a user principal name; then under the
            // literal "TELBEVEX-DEFAULT-DOMAIN" domain.
            var users = await um.GetUserAsync(fullUserName, userName, string.IsNullOrEmpty(domain) ? null : domain)
                .ConfigureAwait(false);
            //User could be using UPN, need to try to find them by security id.
            if (users is null && !string.IsNullOrEmpty(securityID))
                users = await um.GetUserAsync(securityID)
                    .ConfigureAwait(false);

            if (users == null)
                // This means the user could not be found. This can happen if the domain was not specified.
                users = await um.GetUserAsync(fullUserName, userName, "TELBEVEX-DEFAULT-DOMAIN").ConfigureAwait(false);

            if (users == null)
            {
                System.Diagnostics.Trace.WriteLine("Authentication:  " + fullUserName + " does not exist in the system.");
                throw new InvalidUserException();
            }

            // An LDAP user still stored with a blank or "LDAP" domain has the domain it just
            // signed in with saved permanently, so later lookups find it under that domain.
            if (users.IsLdapUser && (String.IsNullOrWhiteSpace(users.Domain) || users.Domain.Equals("LDAP", StringComparison.InvariantCultureIgnoreCase)) && !String.IsNullOrWhiteSpace(domain))
            {
                users.Domain = domain;
                users = await UserDataProvider.Current.SaveUserAsync(users, false)
                    .ConfigureAwait(false);
            }

            Logging.Default.Verbose("Creating session for user.", fullUserName, ProductDataProvider.ProductName, securityID, domain, userLocation);
            UserSessionData userSessionInfo = null;
            using (var context = new InternalSecurityContext())
            {
                // isSystem is passed through to the stored procedure as well as to
                // CompleteAuthenticationAsync.
                var resultSet = await context.UsersAuthenticateWindowsAsync(users.UserID, ProductDataProvider.ProductID, securityID, domain, userLocation, DateTime.UtcNow.AddMinutes(2), isSystem)
                    .ConfigureAwait(false);
                userSessionInfo = resultSet.SingleOrDefault();
            }

            // Diagnosis order matches the other paths: product authorization, then lockout, then a
            // generic failure.
            if (userSessionInfo == null)
            {
                if (!await um.IsUserAuthorizedAsync(users.UserID, ProductDataProvider.ProductName).ConfigureAwait(false))
                {
                    System.Diagnostics.Trace.WriteLine("Authentication:  " + fullUserName + " is not authorized for the product.");
                    throw new UserNotAuthorizedForProductException(userName);
                }
                if (await um.IsUserLockedAsync(users.UserID).ConfigureAwait(false))
                {
                    System.Diagnostics.Trace.WriteLine("Authentication:  Account for " + fullUserName + " is locked.");
                    throw new UserAccountIsLockedException();
                }
                System.Diagnostics.Trace.WriteLine("Authentication:  Unable to create session for " + fullUserName + ".");
                throw new AuthenticationException("Authentication failed. Unable to create session.");
            }
            var response = await CompleteAuthenticationAsync(userSessionInfo, userLocation, isSystem)
                .ConfigureAwait(false);
            DateTime activeSessionMinutesExpiration;
            // System sessions get the fixed 60.1-minute window instead of a role timeout, and the
            // next activity report extends it again.
            if (isSystem)
                activeSessionMinutesExpiration = DateTime.UtcNow.Add(_SystemExpirationTimeOut);
            else
            {
                var activeSessionMinutes = await GetMaxSessionTimeoutBySessionIdAsync(userSessionInfo.SessionID)
                    .ConfigureAwait(false);
                activeSessionMinutesExpiration = DateTime.UtcNow.AddMinutes(activeSessionMinutes);
            }
            
            using var reportAciveSessionContext = new InternalSecurityContext();
            await reportAciveSessionContext.ActiveSessionsReportActivityAsync(userSessionInfo.SessionID, activeSessionMinutesExpiration)
                .ConfigureAwait(false);
            return response;
        }
        
        /// <summary>
        /// Exchanges a ticket issued by GetAuthenticationTicketAsync for a new session.
        /// </summary>
        private async Task<AsyncAuthenticationResult> AuthenticateAsync(Guid authenticationTicket, string userLocation)
        {
            Logging.Default.Verbose("Authenticating user by authentication ticket.", authenticationTicket, ProductDataProvider.ProductID, userLocation);
            UserSessionData userSessionInfo;
            using (var context = new InternalSecurityContext())
            {
                // The stored procedure both checks the ticket and opens the session; no row is
                // reported as an invalid password, not an invalid user.
                var resultSet = await context.UsersAuthenticateTicketAsync(authenticationTicket, ProductDataProvider.ProductID, userLocation, DateTime.UtcNow.AddMinutes(2))
                    .ConfigureAwait(false);
                userSessionInfo = resultSet.SingleOrDefault();
                if (userSessionInfo == null)
                    throw new InvalidPasswordException();

                // SingleAsync requires exactly one user row for the session's user ID and throws
                // InvalidOperationException otherwise.
                var userEntity = await context.Users.SingleAsync(u => u.UserID == userSessionInfo.UserID)
                    .ConfigureAwait(false);
                if (userEntity == null)
                    throw new InvalidUserException();
            }
            var response = await CompleteAuthenticationAsync(userSessionInfo, userLocation, false)
                .ConfigureAwait(false);
            var activeSessionMinutes = await GetMaxSessionTimeoutBySessionIdAsync(userSessionInfo.SessionID)
                .ConfigureAwait(false);
            var activeSessionMinutesExpiration = DateTime.UtcNow.AddMinutes(activeSessionMinutes);
            using var reportAciveSessionContext = new InternalSecurityContext();
            await reportAciveSessionContext.ActiveSessionsReportActivityAsync(userSessionInfo.SessionID, activeSessionMinutesExpiration)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Authenticates a user's certificate and returns the encryption key for use in the channel.
        /// </summary>
        /// <param name="certificateAuthenticationInfo">The authentication information for the certificate.</param>
        byte[] IAuthentication.AuthenticateCertificate(CertificateAuthenticationInfo certificateAuthenticationInfo) =>
            AuthenticateCertificateAsync(certificateAuthenticationInfo.CertificateRawData, certificateAuthenticationInfo.UserLocation, certificateAuthenticationInfo.UseLegacySerialization).ConfigureAwait(false).GetAwaiter().GetResult();

        /// <summary>
        /// Both interface members unpack CertificateAuthenticationInfo into the raw certificate,
        /// location and serialization flag.
        /// </summary>
        async Task<byte[]> IAuthentication.AuthenticateCertificateAsync(CertificateAuthenticationInfo certificateAuthenticationInfo) =>
            await AuthenticateCertificateAsync(certificateAuthenticationInfo.CertificateRawData, certificateAuthenticationInfo.UserLocation, certificateAuthenticationInfo.UseLegacySerialization)
                .ConfigureAwait(false);

        private async Task<byte[]> AuthenticateCertificateAsync(byte[] certificateRawData, string userLocation, bool useLegacySerialization)
        {
            // Checked before the certificate is parsed, so a legacy client with no legacy
            // serializer configured is refused without touching the database.
            if (useLegacySerialization && LegacyBinarySerializer == null)
                throw new NotSupportedException("The client version is not supported.");

            var certificate = new X509Certificate2(certificateRawData);
            Logging.Default.Verbose("Authenticating user by certificate.", certificate.Subject, ProductDataProvider.ProductID, userLocation);
            UserSessionData userSessionInfo;
            using (var context = new InternalSecurityContext())
            {
                // The certificate is matched on subject, issuer, RSA public key exported as XML
                // without private parts, and thumbprint; the stored procedure decides whether that
                // combination maps to a user.
                var result = await context.UsersAuthenticateCertificateAsync(certificate.Subject, certificate.Issuer, certificate.GetRSAPublicKey().ToXmlString(false), certificate.Thumbprint, ProductDataProvider.ProductID, userLocation, DateTime.UtcNow.AddMinutes(2))
                    .ConfigureAwait(false);
                userSessionInfo = result.SingleOrDefault();
            }
            
            // Unlike the other paths, no activity report follows, so the session's expiry is
            // whatever the stored procedure and CompleteAuthenticationAsync set.
            if (userSessionInfo == null)
                throw new InvalidUserException();
            var sessionKeys = await CompleteAuthenticationAsync(userSessionInfo, userLocation, false)
                .ConfigureAwait(false);
            // The key and user information are repackaged as AuthenticationResult, the form that
            // gets serialized for the client.
            var response = new AuthenticationResult(sessionKeys.SecurityKey, sessionKeys.UserInformation);
            var encryptionManager = new SpecialEncryptionCertificateManager(certificate);
            var encryptionProvider = CryptoHelper.GetEncryptionProvider();
            // Legacy clients receive the Java-compatible binary form and others the type's own
            // Serialize output; either way the bytes are then encrypted with a manager built from
            // the client's certificate.
            var serializedSecurityKey = (useLegacySerialization ? LegacyBinarySerializer.Serialize(response) : response.Serialize());
            var encryptedDataBytes = encryptionProvider.EncryptBytes(serializedSecurityKey, encryptionManager);
            return encryptedDataBytes;

        }

        DateTime IAuthentication.ReportActivity()
        {
            // Extends the caller's own active session.
            var session = AuthenticationSessionProvider.Current.GetActiveSession();
            return ReportActivity(session);
        }

        async Task<DateTime> IAuthentication.ReportActivityAsync() => await ReportActivityAsync().ConfigureAwait(false);
        #endregion

        /// <summary>
        /// Extends a session's inactivity expiry and returns the new expiry. An already expired
        /// session throws instead of being renewed.
        /// </summary>
        private DateTime ReportActivity(AuthenticationSession session) {
            if (session.ExpirationUTC < DateTime.UtcNow)
                throw new UserCredentialsHaveExpiredException();
            DateTime activeSessionMinutesExpiration;
            // System sessions always get now plus 60.1 minutes, regardless of their roles.
            if (session.UserInformation.IsSystem)
                activeSessionMinutesExpiration = DateTime.UtcNow.Add(_SystemExpirationTimeOut);
            else
            {
                var activeSessionMinutes = GetMaxSessionTimeoutBySessionId(session.SessionID);
                activeSessionMinutesExpiration = DateTime.UtcNow.AddMinutes(activeSessionMinutes);
            }

            using (var context = new InternalSecurityContext())
            {
                // The async database call is blocked on so this method can stay synchronous.
                var task = context.ActiveSessionsReportActivityAsync(session.SessionID, activeSessionMinutesExpiration);
                task.GetAwaiter().GetResult();
            }
            // The returned value is the same expiry written to the database, so callers can
            // schedule their next report before it.
            return activeSessionMinutesExpiration;
        }

        /// <summary>
        /// Async twin of ReportActivity with the same expiry rules, awaiting the timeout lookup and
        /// the database update.
        /// </summary>
        private async Task<DateTime> ReportActivityAsync(AuthenticationSession session)
        {
            if (session.ExpirationUTC < DateTime.UtcNow)
                throw new UserCredentialsHaveExpiredException();
            DateTime activeSessionMinutesExpiration;
            if (session.UserInformation.IsSystem)
                activeSessionMinutesExpiration = DateTime.UtcNow.Add(_SystemExpirationTimeOut);
            else
            {
                var activeSessionMinutes = await GetMaxSessionTimeoutBySessionIdAsync(session.SessionID)
                    .ConfigureAwait(false);
                activeSessionMinutesExpiration = DateTime.UtcNow.AddMinutes(activeSessionMinutes);
            }

            using (var context = new InternalSecurityContext())
            {
                await context.ActiveSessionsReportActivityAsync(session.SessionID, activeSessionMinutesExpiration)
                    .ConfigureAwait(false);
            }
            return activeSessionMinutesExpiration;
        }

        /// <summary>
        /// Extends the caller's active session, the async form of IAuthentication.ReportActivity.
        /// </summary>
        async Task<DateTime> ReportActivityAsync()
        {
            var session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);
            return await ReportActivityAsync(session).ConfigureAwait(false);
        }

        DateTime IAuthenticationInternal.ReportActivity(AuthenticationToken authenticationToken)
        {
            // Extends the session that belongs to the given token rather than the caller's own.
            var session = AuthenticationSessionProvider.Current.GetActiveSession(authenticationToken);
            return ReportActivity(session);
        }

        async Task<DateTime> IAuthenticationInternal.ReportActivityAsync(AuthenticationToken authenticationToken) =>
            await ReportActivityAsync(authenticationToken).ConfigureAwait(false);

        /// <summary>
        /// Session lookup here is synchronous; only the expiry update is awaited.
        /// </summary>
        async Task<DateTime> ReportActivityAsync(AuthenticationToken authenticationToken)
        {
            var session = AuthenticationSessionProvider.Current.GetActiveSession(authenticationToken);
            return await ReportActivityAsync(session).ConfigureAwait(false);
        }

        DateTime IAuthenticationInternal.ReportActivity(string sessionID)
        {
            // Extends a session found by its ID string.
            var session = AuthenticationSessionProvider.Current.GetSessionByID(sessionID);
            return ReportActivity(session);
        }

        async Task<DateTime> IAuthenticationInternal.ReportActivityAsync(string sessionID) =>
            await ReportActivityAsync(sessionID).ConfigureAwait(false);

        async Task<DateTime> ReportActivityAsync(string sessionID)
        {
            var session = await AuthenticationSessionProvider.Current.GetSessionByIDAsync(sessionID)
                .ConfigureAwait(false);
            return await ReportActivityAsync(session).ConfigureAwait(false);
        }
        

        /// <summary>
        /// Generates a URL with a security token that will allow the user to log in
        /// without a password.  The encrypted security token has the format:
        /// Limited Use Key
        /// This is known as a "limited use" token, because it can endure for more than
        /// one session.
        /// </summary>
        /// <param name="parameters">Parameters from outside url to pass along.</param>
        /// <param name="auditAs">The name of the person the URL is issued for.</param>
        /// <param name="baseUrl">The site's base url.</param>
        /// <param name="keyLength">The length of the key to generate for the limited use token. 25 or longer.</param>
        /// <param name="expireUTC">The date when the URL expires.</param>
        /// <param name="maxUses">The number of times the URL can be used. -1 for unlimited.</param>
        /// <returns>The generated string path for the limited use token url.</returns>
        public string GetLimitedUseTokenUrl(string parameters, string auditAs, string baseUrl, int? keyLength = null, DateTime? expireUTC = null, int? maxUses = null, string requiredResponse = null, bool responseCaseInsensitive = true, int? lockoutAttemptThreshold = null)
        {
            
            // The random key is generated from the expiry, use count and requested length;
            // keyLength null leaves the length to CryptoHelper.
            var randomizedKey = CryptoHelper.GetRandomizedKey(expireUTC, maxUses, keyLength);
            // The token is stored before its URL is returned, so the URL works as soon as the
            // caller has it.
            return CreateLimitedUseTokenUrl(parameters, auditAs, baseUrl, randomizedKey, expireUTC, maxUses, requiredResponse, responseCaseInsensitive, lockoutAttemptThreshold);
        }

        DateTime IAuthentication.GetExpiration() => GetExpirationAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        async Task<DateTime> IAuthentication.GetExpirationAsync() => await GetExpirationAsync().ConfigureAwait(false);

        private static async Task<DateTime> GetExpirationAsync()
        {
            var session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);
        // System sessions report the fixed far-future expiry and are never reported as expired
        // here.
        if (session.UserInformation.IsSystem)
            return _SystemExpiration;
        // An expired non-system session throws rather than returning a past time.
        if (session.ExpirationUTC < DateTime.UtcNow)
            throw new UserCredentialsHaveExpiredException();
        return session.ExpirationUTC;
        }

        void IAuthentication.LogOut() => LogOutAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        async Task IAuthentication.LogOutAsync() => await LogOutAsync().ConfigureAwait(false);

        private static async Task LogOutAsync()
        {
            try
            {
                // Probes for a current security key for this system; SecurityException means the
                // caller has no session here, so logout returns silently.
                SecurityKey.GetCurrent(SecuritySettingsProvider.Current.GetAuthenticatingSystemID());
            }
            catch (System.Security.SecurityException)
            {
                return; // If we aren't in a session for this system, fail silently
            }
            var session = AuthenticationSessionProvider.Current.GetActiveSession();
            var sessionId = session.SessionID;
            Logging.Default.Verbose("Ending user session.", sessionId);

            using (var context = new InternalSecurityContext())
            {
                // Ends the session in the database before the audit entry is written, so a failed
                // logout call leaves no "Logout" audit.
                await context.ActiveSessionsLogoutAsync(sessionId)
                    .ConfigureAwait(false);
            }

            var auditAs = session.UserInformation.AuditAs;

            // Sessions whose calling process contains "DICTATION", ignoring case, are not audited;
            // the same rule applies to logins in CompleteAuthenticationAsync.
            var callingProcess = RemotingHelper.GetContextData("CallingProcess");
            if (callingProcess == null || !callingProcess.ToUpper().Contains("DICTATION"))
                Logging.Default.Audit("Logout", "User has been logged out.", auditAs, new LoggingContext.SessionContext { CallingProcess = callingProcess });
        }

        /// <summary>
        /// Blocks on the async session lookup and returns only the user information.
        /// </summary>
        AuthenticatedUserInformation IAuthentication.GetCurrentUser() =>
            AuthenticationSessionProvider.Current.GetActiveSessionAsync()
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult()
                .UserInformation;

        async Task<AuthenticatedUserInformation> IAuthentication.GetCurrentUserAsync() =>
            (await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false))
                .UserInformation;

        /// <summary>
        /// Resolves the user from a security key string instead of the ambient session.
        /// </summary>
        AuthenticatedUserInformation IAuthenticationInternal.GetUserForKey(string securityKey) =>
            AuthenticationSessionProvider.Current.GetSession(securityKey).UserInformation;

        /// <summary>
        /// Both forms return the configured authenticating system ID; the async one only wraps the
        /// synchronous value.
        /// </summary>
        Guid IAuthentication.GetAuthenticatingSystemID() => SecuritySettingsProvider.Current.GetAuthenticatingSystemID();

        Task<Guid> IAuthentication.GetAuthenticatingSystemIDAsync() => Task.FromResult(SecuritySettingsProvider.Current.GetAuthenticatingSystemID());

        Guid IAuthentication.GetAuthenticationTicket() => GetAuthenticationTicketAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        async Task<Guid> IAuthentication.GetAuthenticationTicketAsync() => await GetAuthenticationTicketAsync().ConfigureAwait(false);

        /// <summary>
        /// Issues a ticket for the caller's current session that AuthenticateAsync(Guid, string)
        /// can later exchange for a new session.
        /// </summary>
        private static async Task<Guid> GetAuthenticationTicketAsync()
        {
            var session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync()
                .ConfigureAwait(false);
            if (session == null)
                throw new ApplicationException("The authentication ticket operation failed because no information about the current session was available.");
            var sessionID = session.SessionID;
            // System sessions are refused tickets; a session with no user information is not
            // treated as a system session.
            if (session.UserInformation != null && session.UserInformation.IsSystem)
                throw new ApplicationException("Authentication tickets cannot be granted to system sessions.");
            Logging.Default.Verbose("Getting an authentication ticket.", sessionID);

            using (var context = new InternalSecurityContext())
            {
                // The stored procedure creates the ticket and returns its Guid.
                var authenticationToken = await context.ActiveSessionCreateTicketAsync(sessionID)
                    .ConfigureAwait(false);
                var token = new Guid?(authenticationToken);
                if (token == null)
                    throw new System.ApplicationException("Unable to generate and authentication ticket for the current session.");
                return token.Value;
            }
        }

        /// <summary>
        /// Wraps the minute count in a TimeSpan: 90 minutes becomes TimeSpan.FromMinutes(90).
        /// </summary>
        TimeSpan IAuthenticationInternal.GetInactivityTimeoutBySessionId(Guid sessionId) =>
            TimeSpan.FromMinutes(GetMaxSessionTimeoutBySessionId(sessionId));

        async Task<TimeSpan> IAuthenticationInternal.GetInactivityTimeoutBySessionIdAsync(Guid sessionId) =>
            await GetInactivityTimeoutBySessionIdAsync(sessionId).ConfigureAwait(false);

        /// <summary>
        /// Returns the session's inactivity timeout in minutes: the largest SessionTimeout among
        /// the session's roles for this product, else the RoleID 0 row's timeout, else 60. Results
        /// are cached per session.
        /// </summary>
        private static async Task<int> GetMaxSessionTimeoutBySessionIdAsync(Guid sessionId)
        {
            //This function gets the max  session timeout for a specific role
            //If there is not session timeout for the user it defaults to 60
            //if there are multiple roles then the max timeout will be used. 

            int? sessionTimeout = null;
            // The lock covers only the cache check; the database query below runs outside it, so
            // two threads can query the same session at once, and the later write simply
            // overwrites the earlier one with the same value.
            lock (_MaxTimeoutCacheLock)
            {
                // Does our cache expire?
                if (DateTime.Now > _NextCacheReadTime)
                {
                    // On expiry the cache is emptied even when it held this session, so the
                    // timeout is read again from the database.
                    _MaxTimeoutCache.Clear();
                    _NextCacheReadTime = DateTime.Now.AddMinutes(5);
                }
                else if (_MaxTimeoutCache.ContainsKey(sessionId))
                    sessionTimeout = _MaxTimeoutCache[sessionId];
            }

            if (sessionTimeout == null)
            {
                using (var sc = new InternalSecurityReadOnlyContext())
                {
                    var productId = ProductDataProvider.ProductID;
                    // Only roles recorded for this session and this product count.
                    var activeSessionRoleIds = await sc.ActiveSessionRoles
                        .Where(r => r.SessionID == sessionId && r.ProductID == productId)
                        .Select(r => r.RoleID)
                        .ToListAsync()
                        .ConfigureAwait(false);
                    // Descending order puts the largest timeout first. Roles at 30 and 90 minutes
                    // give 90.
                    var roleOption = await sc.RoleOptions
                        .Where(r => activeSessionRoleIds.Contains(r.RoleID))
                        .OrderByDescending(r => r.SessionTimeout)
                        .FirstOrDefaultAsync()
                        .ConfigureAwait(false);
                    // When none of the session's roles has an option row, the RoleID 0 row
                    // supplies the default; SingleOrDefaultAsync yields null when it is absent.
                    if (roleOption == null)
                        roleOption = await sc.RoleOptions
                            .SingleOrDefaultAsync(r => r.RoleID == 0)
                            .ConfigureAwait(false);

                    // 60 minutes is used only when no option row was found at all.
                    sessionTimeout = roleOption?.SessionTimeout ?? 60;

                    // Cached under the lock so concurrent lookups see a complete dictionary.
                    lock (_MaxTimeoutCacheLock)
                        _MaxTimeoutCache[sessionId] = sessionTimeout.Value;
                }
            }

            return sessionTimeout.Value;
        }

        /// <summary>
        /// TimeSpan form used for AuthenticatedUserInformation.InactivityTimeout.
        /// </summary>
        private async Task<TimeSpan> GetInactivityTimeoutBySessionIdAsync(Guid sessionId) =>
            TimeSpan.FromMinutes(await GetMaxSessionTimeoutBySessionIdAsync(sessionId).ConfigureAwait(false));

        /// <summary>
        /// Synchronous twin of GetMaxSessionTimeoutBySessionIdAsync, sharing the same cache, lock
        /// and five-minute expiry.
        /// </summary>
        private static int GetMaxSessionTimeoutBySessionId(Guid sessionId)
        {
            //This function gets the max  session timeout for a specific role
            //If there is not session timeout for the user it defaults to 60
            //if there are multiple roles then the max timeout will be used. 
            
            int? sessionTimeout = null;
            lock (_MaxTimeoutCacheLock)
            {
                // Does our cache expire?
                if (DateTime.Now > _NextCacheReadTime)
                {
                    _MaxTimeoutCache.Clear();
                    _NextCacheReadTime = DateTime.Now.AddMinutes(5);
                }
                else if (_MaxTimeoutCache.ContainsKey(sessionId))
                    sessionTimeout = _MaxTimeoutCache[sessionId];
            }

            if (sessionTimeout == null)
            {
                using (var sc = new InternalSecurityReadOnlyContext())
                {
                    var productId = ProductDataProvider.ProductID;
                    var activeSessionRoleIds = sc.ActiveSessionRoles
                        .Where(r => r.SessionID == sessionId && r.ProductID == productId)
                        .Select(r => r.RoleID)
                        .ToList();
                    // Same largest-timeout rule as the async version: roles at 30 and 90 minutes
                    // give 90.
                    var roleOption = sc.RoleOptions
                        .Where(r => activeSessionRoleIds.Contains(r.RoleID))
                        .OrderByDescending(r => r.SessionTimeout)
                        .FirstOrDefault();
                    // Single throws unless exactly one RoleID 0 row exists, where the async
                    // version returns null and falls back to 60.
                    if (roleOption == null)
                        roleOption = sc.RoleOptions
                            .Single(r => r.RoleID == 0);

                    sessionTimeout = roleOption?.SessionTimeout ?? 60;

                    lock (_MaxTimeoutCacheLock)
                        _MaxTimeoutCache[sessionId] = sessionTimeout.Value;
                }
            }

            return sessionTimeout.Value;
        }

        /// <summary>
        /// Signs in with a limited-use token identified by Guid or by key, optionally answering its
        /// security challenge.
        /// </summary>
        private async Task<AsyncAuthenticationResult> AuthenticateForLimitedUseAsync(Guid limitedUseToken, string key, string userLocation, string userResponse = null)
        {
            Logging.Default.Verbose("Authenticating user for limited use.", limitedUseToken, ProductDataProvider.ProductID, userLocation);
            using (var context = new InternalSecurityContext())
            {
                if (!String.IsNullOrWhiteSpace(userResponse))
                {
                    // The case rule is read from the same token the caller identified: by key when
                    // one is given, otherwise by Guid.
                    var isCaseInsensitive = String.IsNullOrWhiteSpace(key)
                        ? await ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).SecurityChallengeCaseInsensitiveAsync(limitedUseToken)
                        : await ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).SecurityChallengeCaseInsensitiveAsync(key);

                    // The response is hashed and Base64-encoded before the stored procedure
                    // compares it. With case-insensitivity, "Blue" and "BLUE" both hash as "blue";
                    // otherwise they differ.
                    userResponse = isCaseInsensitive ? Convert.ToBase64String(Encryption.GetHash(userResponse.ToLowerInvariant())) : Convert.ToBase64String(Encryption.GetHash(userResponse));
                }
                // The stored procedure checks the token, its expiry, use count and response and
                // opens the session; no row is reported as an invalid password.
                var resultSet = await context.UsersAuthenticateLimitedUseTokenAsync(limitedUseToken, key, ProductDataProvider.ProductID, userLocation, DateTime.UtcNow.AddMinutes(2), userResponse)
                    .ConfigureAwait(false);
                var userSessionInfo = resultSet.SingleOrDefault();
                if (userSessionInfo == null)
                    throw new InvalidPasswordException();

                var response = await CompleteAuthenticationAsync(userSessionInfo, userLocation, false)
                    .ConfigureAwait(false);
                var activeSessionMinutes = await GetMaxSessionTimeoutBySessionIdAsync(userSessionInfo.SessionID)
                    .ConfigureAwait(false);
                var activeSessionMinutesExpiration = DateTime.UtcNow.AddMinutes(activeSessionMinutes);
                // Reuses the context that opened the session instead of a fresh one as on the
                // other paths.
                await context.ActiveSessionsReportActivityAsync(userSessionInfo.SessionID, activeSessionMinutesExpiration)
                    .ConfigureAwait(false);
                return response;
            }
        }

        /// <summary>
        /// Stores a new limited-use token and returns a URL carrying its key.
        /// </summary>
        private string CreateLimitedUseTokenUrl(string parameters, string auditAs, string baseUrl, string key, DateTime? expireUTC = null, int? maxUses = null, string requiredResponse = null, bool responseCaseInsensitive = true, int? lockoutAttemptThreshold = null)
        {
            var limitedUseToken = new LimitedUseToken
            {
                Key = key,
                Parameters = parameters,
                AuditAs = auditAs,
                ProductId = ProductDataProvider.ProductID,
                ExpirationUtc = expireUTC,
                MaximumUses = maxUses,
                RequiredResponse = requiredResponse,
                ResponseCaseInsensitive = responseCaseInsensitive,
                LockoutAttemptThreshold = lockoutAttemptThreshold
            };
            // Saved synchronously before the URL is built; a failing save throws and no URL is
            // returned.
            LimitedUseTokensDataProvider.Current.SaveLimitedUseToken(limitedUseToken);

            var mybuilder = new UriBuilder();
            var baseUri = new Uri(baseUrl);

            // Only scheme, host, a non-default port and path are kept from the base URL; any query
            // or fragment it had is dropped.
            mybuilder.Scheme = baseUri.Scheme.ToLowerInvariant();
            mybuilder.Host = baseUri.Host;
            // Default ports stay off the URL. An HTTPS base on port 8443 with path /app/login
            // yields https, port 8443, /app/login, and query key=<key>.
            if (!baseUri.IsDefaultPort)
                mybuilder.Port = baseUri.Port;
            mybuilder.Path = baseUri.AbsolutePath;
            // The key is placed into the query as generated, so it must be URL-safe.
            mybuilder.Query = "key=" + limitedUseToken.Key;

            return mybuilder.ToString();
        }

        /// <summary>
        /// When MFA is anything other than NotRequired, AD and password logins are allowed only for
        /// users explicitly exempted, because these login paths carry no second factor.
        /// </summary>
        private async Task CheckMfaStateSettingAsync(string fullUsername)
        {
            if ((MfaRequirementState)SecuritySettingsProvider.Current.MfaState != MfaRequirementState.NotRequired)
            {
                //if the setting is NotRequired we don't care about anything else

                var userStrings = fullUsername.Split('\\');
                // Only the part after the backslash is looked up; "CORP\jdoe" checks jdoe.
                string userName = null;
                if (userStrings.Length == 1)
                    userName = userStrings[0];
                else if (userStrings.Length > 1)
                    userName = userStrings[1];

                using (var context = new InternalSecurityContext())
                {
                    // Looks up the user by bare name; a name matching no user leaves userAuthData
                    // null and is refused below.
                    var userAuthQuery = await context.UsersSelectForAuthenticationAsync(userName)
                        .ConfigureAwait(false);
                    // The exemption test is a plain substring search of SecondFactorData for
                    // "\"Exempted\": true" with exactly one space after the colon;
                    // "\"Exempted\":true" does not match and the login is refused.
                    var userAuthData = userAuthQuery.SingleOrDefault();

                    //Something is resetting the settings to default that causes the config data to have a
                    //ExemptedFromMfa = true, even though the intention is to have it false
                    //therefore this check of MfaExempted is needed.
                    if (userAuthData?.SecondFactorData?.Contains("\"Exempted\": true") != true)
                    {
                        //SecondFactorData does not explicitly contain "Exempted": true
                        throw new AuthenticationException("The server you attempted to connect to requires Multi-Factor Authentication, which the version of your client does not support.");
                    }
                }
            }
        }

        /// <summary>
        /// Finds the local user for an LDAP identity: first by user name and domain, then by user
        /// name alone.
        /// </summary>
        private async Task<UserInfo> FindMatchToLdapUserAsync(IUserData users, LdapUserInfo ldapUserInfo)
        {
            var matchedUser = await users.GetUserAsync(null, ldapUserInfo.UserName, ldapUserInfo.DomainName)
                .ConfigureAwait(false);
            if (matchedUser == null)
            {
                matchedUser = await users.GetUserAsync(null, ldapUserInfo.UserName, null)
                    .ConfigureAwait(false);
                // A name-only match is accepted only when its domain is blank or exactly "LDAP",
                // here compared case-sensitively, so a user belonging to another real domain is
                // not taken over.
                if (!String.IsNullOrWhiteSpace(matchedUser?.Domain) && matchedUser.Domain != "LDAP")
                    matchedUser = null;
            }

            return matchedUser;
        }

        /// <summary>
        /// Create the user session and check product and role limit levels
        /// </summary>
        /// <param name="userSessionInfo"></param>.
        /// <param name="userLocation">The location that the user is trying to log on at.</param>
        /// <returns></returns>
        private async Task<AsyncAuthenticationResult> CompleteAuthenticationAsync(UserSessionData userSessionInfo, string userLocation, bool isSystem)
        {
            // Login name used in the audit entry; system sessions record "Login (System)".
            string operation = "Login";
            // License checks apply only to non-system sessions.
            if (!isSystem)
            {
                try
                {
                    await ValidateLicenseAvailabilityAsync(userSessionInfo.SessionID)
                        .ConfigureAwait(false);
                }
                catch (RoleLimitExceededException)
                {
                    // The session already exists in the database, so a role limit failure logs it
                    // out before rethrowing; other exceptions from the license check propagate
                    // without this step.
                    await UndoLoginAsync(userSessionInfo.SessionID)
                        .ConfigureAwait(false);
                    
                    throw;
                }
            }
            else
            {
                operation = "Login (System)";
            }
            
            SecurityKey.SessionOptions options = SecurityKey.SessionOptions.None;
            if (isSystem)
                options = SecurityKey.SessionOptions.IsSystem;
            string limitedUseName = null;
            // Limited-use sessions must carry a session scope and are flagged both limited-use and
            // proxy, and their audit name comes from the token's stored audit name.
            if (userSessionInfo.IsLimitedUse)
            {
                if (String.IsNullOrWhiteSpace(userSessionInfo.SessionScope))
                    throw new NotSupportedException("Limited use sessions require a valid session parameter.");
                limitedUseName = await LimitedUseTokensDataProvider.Current.GetAuditAsNameAsync(userSessionInfo.LimitedUseID)
                    .ConfigureAwait(false);

                // Flags are combined with a bitwise OR, so a limited-use system session carries
                // IsSystem, IsLimitedUse and IsProxy together.
                options = options | SecurityKey.SessionOptions.IsLimitedUse | SecurityKey.SessionOptions.IsProxy;
            }
            // The security key string returned to the client is built from user ID, user name,
            // session ID and these option flags.
            var key = new SecurityKey(userSessionInfo.UserID, userSessionInfo.UserName, userSessionInfo.SessionID, options);
            // The proxy flag is read back from the key's options, so it is true only for
            // limited-use sessions.
            var userInformation = new AuthenticatedUserInformation(userSessionInfo.UserID, userSessionInfo.UserName, SecuritySettingsProvider.Current.GetAuthenticatingSystemID(), isSystem, ProductDataProvider.ProductID, ProductDataProvider.ProductName, (key.Options & SecurityKey.SessionOptions.IsProxy) != 0, userSessionInfo.IsLimitedUse, userSessionInfo.SessionScope, null, limitedUseName);

            var callingProcess = RemotingHelper.GetContextData("CallingProcess");
            if (callingProcess == null || !callingProcess.ToUpper().Contains("DICTATION"))
                Logging.Default.Audit(operation, "User authenticated", userInformation.AuditAs, new LoggingContext.SessionContext { CallingProcess = callingProcess }, new LoggingContext.MachineContext { MachineName = userLocation });

            // Set after the audit entry; uses the cached role timeout for this session.
            userInformation.InactivityTimeout = await GetInactivityTimeoutBySessionIdAsync(userSessionInfo.SessionID)
                .ConfigureAwait(false);

            return new AsyncAuthenticationResult
            {
                UserInformation = userInformation,
                SecurityKey = key.ToString(),
                SystemID = userInformation.SystemID,
                SessionID = userSessionInfo.SessionID
            };
        }

        /// <summary>
        /// Logs out a session opened by a stored procedure when a later check rejects the login.
        /// </summary>
        private async Task UndoLoginAsync(Guid sessionID)
        {
            Logging.Default.Verbose("Ending user session.", sessionID);
            using (var context = new InternalSecurityContext())
            {
                await context.ActiveSessionsLogoutAsync(sessionID)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Checks the product license and each role's simultaneous-use limits for the new session;
        /// a hard-limit breach or an unlicensed role throws RoleLimitExceededException.
        /// </summary>
        private async Task ValidateLicenseAvailabilityAsync(Guid sessionID)
        {
            // ShouldValidateLicense false skips both the license validation and every role limit.
            if (!ShouldValidateLicense)
                return;

            try
            {
                License.Current.Validate();
            }
            catch (Exception ex)
            {
                // Any license validation failure reaches the caller as AuthenticationException
                // with the cause inside.
                throw new AuthenticationException(ex);
            }

            using (var context = new InternalSecurityContext())
            {
                var productId = ProductDataProvider.ProductID;
                // Left as a query so it runs as a subquery inside the role query below instead of
                // a separate round trip.
                var userRoleIDsQuery = context.ActiveSessionRoles
                    .Where(r => r.SessionID == sessionID && r.ProductID == productId)
                    .Select(r => r.RoleID);
                var roles = await context.Roles
                    .Where(r => userRoleIDsQuery.Contains(r.RoleID) && r.ProductID == productId)
                    .ToListAsync()
                    .ConfigureAwait(false);


                foreach (var role in roles)
                {
                    var roleLimit = License.Current.GetRoleLicense(role.RoleName);

                    // A role missing from the license blocks the login and is logged as a severe
                    // error with the session ID and role name.
                    if (roleLimit == null)
                    {
                        var context2 = new Logging.Context();
                        context2.Add(LoggingContextNames.SessionID, sessionID.ToString());
                        context2.Add(LoggingContextNames.RoleName, role.RoleName);
                        Logging.Default.Error($"No license exists for the {role.RoleName} role. Login failed.",
                            ErrorSeverity.Severe, context2);
                        throw new RoleLimitExceededException(role.RoleName);
                    }

                    // These strings are only used in log messages; a missing limit reads
                    // "Unlimited".
                    var hardLimit = roleLimit.HardLimit.HasValue ? $"{roleLimit.HardLimit.Value}" : "Unlimited";
                    var softLimit = roleLimit.SimultaneousLicenses.HasValue ? $"{roleLimit.SimultaneousLicenses.Value}" : "Unlimited";

                    if (roleLimit.HardLimit.HasValue || roleLimit.SimultaneousLicenses.HasValue)
                    {

                        // Sums active sessions holding this role. The sum is compared with
                        // greater-than, so with a hard limit of 10 a sum of 10 passes and 11
                        // fails.
                        var result = await context.ActiveSessionRolesLicensings
                            .Where(asl => asl.RoleID == role.RoleID)
                            .SumAsync(asl => asl.Sessions)
                            .ConfigureAwait(false);

                        if (roleLimit.HardLimit.HasValue)
                        {
                            // A hard limit rejects the login; the caller then undoes the session
                            // in CompleteAuthenticationAsync.
                            if (result > roleLimit.HardLimit.Value)
                            {
                                Logging.Default.Error(String.Format("'{3}' role limit exceeded. The number of simultaneous users for the {0} role currently is {1}. Only {2} users are allowed.", role.RoleName, result, hardLimit, "Hard"), ErrorSeverity.Severe);
                                throw new RoleLimitExceededException(role.RoleName);
                            }
                        }

                        if (roleLimit.SimultaneousLicenses.HasValue)
                        {
                            // A soft limit never blocks: zero only warns that the role is
                            // unlicensed, and exceeding it only logs a warning.
                            if (roleLimit.SimultaneousLicenses.Value == 0)
                                Logging.Default.Warning($"Users are logging into the {role.RoleName} role, but this site is not licensed to use that role.", ErrorSeverity.Severe);
                            else
                            {
                                if (result > roleLimit.SimultaneousLicenses.Value)
                                    Logging.Default.Warning(String.Format("'{3}' role limit exceeded. The number of simultaneous users for the {0} role currently is {1}. Only {2} users are allowed.", role.RoleName, result, softLimit, "Soft"));
                            }
                        }
                    }
                }
            }
        }
    }
}
