using System;

namespace Meltavex.Security
{
    /// <summary>
    /// The result of an authentication: the session's security key, the authenticated user, the authenticating system and the session.
    /// </summary>
    [Serializable]
    public class AsyncAuthenticationResult
    {
        public AuthenticatedUserInformation UserInformation { get; set; }

        public string SecurityKey { get; set; }

        public Guid SystemID { get; set; }

        public Guid SessionID { get; set; }

        /// <summary>
        /// Builds the client token for this result, bound to <paramref name="authStore"/>.
        /// </summary>
        public AuthenticationToken ToAuthenticationToken(IAuthentication authStore)
        {
            return new AuthenticationToken(authStore, SystemID, SecurityKey, UserInformation);
        }
    }
}
