/*
 * Forwards every IAuthentication call, synchronous and asynchronous, to one provider object read
 * from AuthenticationProvider.Current and returns its result unchanged. The class derives from
 * MarshalByRefObject, so it can be handed across an application domain boundary as a proxy while
 * the calls still run in the domain that created it. Its only own logic is in the two
 * credential-based Authenticate methods, which clear IsSystem on the passed credentials before
 * forwarding. Token, certificate, activity, expiration, logout, user and challenge calls pass
 * straight through.
 */
using System;
using System.Threading.Tasks;
namespace Meltavex.Security
{
    public class AuthenticationService : MarshalByRefObject, IAuthentication
    {
        /// <summary>
        /// The field is static and set once when the type is initialized. Every instance therefore
        /// shares this provider, and a later change to AuthenticationProvider.Current is not seen
        /// here.
        /// </summary>
        private static IAuthentication _Authentication = AuthenticationProvider.Current;

        #region IAuthentication Members

        /// <summary>
        /// This is an explicit implementation, so it can be called only through an IAuthentication
        /// reference, not through an AuthenticationService variable.
        /// </summary>
        string IAuthentication.Authenticate(MeltavexUserCredentials credentials, string userLocation, out AuthenticatedUserInformation userInformation)
        {
            // This overwrites the flag on the caller's own credentials object, so a login arriving
            // through this class is never treated as a system login, whatever the caller set. Null
            // credentials throw here, before the provider is reached.
            credentials.IsSystem = false;
            return _Authentication.Authenticate(credentials, userLocation, out userInformation);
        }

        async Task<AsyncAuthenticationResult> IAuthentication.AuthenticateAsync(MeltavexUserCredentials credentials, string userLocation)
        {
            // The same reset as the synchronous path is done before the await, so the provider
            // always sees IsSystem as false.
            credentials.IsSystem = false;
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context. The provider's result or exception is passed back
            // unchanged.
            return await _Authentication.AuthenticateAsync(credentials, userLocation).ConfigureAwait(false);
        }

        /// <summary>
        /// Token authentication has no credentials object, so there is no IsSystem flag to clear
        /// and the token goes straight to the provider.
        /// </summary>
        AsyncAuthenticationResult IAuthentication.AuthenticateJWT(string accessToken, string userLocation)
        {
            return _Authentication.AuthenticateJWT(accessToken, userLocation);
        }

        byte[] IAuthentication.AuthenticateCertificate(CertificateAuthenticationInfo certificateAuthenticationInfo)
        {
            return _Authentication.AuthenticateCertificate(certificateAuthenticationInfo);
        }

        async Task<byte[]> IAuthentication.AuthenticateCertificateAsync(CertificateAuthenticationInfo certificateAuthenticationInfo)
        {
            return await _Authentication.AuthenticateCertificateAsync(certificateAuthenticationInfo).ConfigureAwait(false);
        }

        DateTime IAuthentication.ReportActivity()
        {
            return _Authentication.ReportActivity();
        }

        async Task<DateTime> IAuthentication.ReportActivityAsync()
        {
            return await _Authentication.ReportActivityAsync().ConfigureAwait(false);
        }

        DateTime IAuthentication.GetExpiration()
        {
            return _Authentication.GetExpiration();
        }

        async Task<DateTime> IAuthentication.GetExpirationAsync()
        {
            return await _Authentication.GetExpirationAsync().ConfigureAwait(false);
        }

        void IAuthentication.LogOut()
        {
            _Authentication.LogOut();
        }

        async Task IAuthentication.LogOutAsync()
        {
            await _Authentication.LogOutAsync().ConfigureAwait(false);
        }

        AuthenticatedUserInformation IAuthentication.GetCurrentUser()
        {
            return _Authentication.GetCurrentUser();
        }

        async Task<AuthenticatedUserInformation> IAuthentication.GetCurrentUserAsync()
        {
            return await _Authentication.GetCurrentUserAsync().ConfigureAwait(false);
        }

        Guid IAuthentication.GetAuthenticatingSystemID()
        {
            return _Authentication.GetAuthenticatingSystemID();
        }

        async Task<Guid> IAuthentication.GetAuthenticatingSystemIDAsync()
        {
            return await _Authentication.GetAuthenticatingSystemIDAsync().ConfigureAwait(false);
        }

        Guid IAuthentication.GetAuthenticationTicket()
        {
            return _Authentication.GetAuthenticationTicket();
        }

        async Task<Guid> IAuthentication.GetAuthenticationTicketAsync()
        {
            return await _Authentication.GetAuthenticationTicketAsync().ConfigureAwait(false);
        }
        string IAuthentication.GetSecurityChallengeDescription(Guid credential)
        {
            return _Authentication.GetSecurityChallengeDescription(credential);
        }

        async Task<string> IAuthentication.GetSecurityChallengeDescriptionAsync(Guid credential)
        {
            return await _Authentication.GetSecurityChallengeDescriptionAsync(credential).ConfigureAwait(false);
        }

        string IAuthentication.GetSecurityChallengeDescription(string key)
        {
            return _Authentication.GetSecurityChallengeDescription(key);
        }

        async Task<string> IAuthentication.GetSecurityChallengeDescriptionAsync(string key)
        {
            return await _Authentication.GetSecurityChallengeDescriptionAsync(key).ConfigureAwait(false);
        }

        string IAuthentication.GetSecurityChallengeDescription(string encryptedGuid, string salt)
        {
            return _Authentication.GetSecurityChallengeDescription(encryptedGuid, salt);
        }

        async Task<string> IAuthentication.GetSecurityChallengeDescriptionAsync(string encryptedGuid, string salt)
        {
            return await _Authentication.GetSecurityChallengeDescriptionAsync(encryptedGuid, salt).ConfigureAwait(false);
        }

        #endregion IAuthentication Members
    }
}
