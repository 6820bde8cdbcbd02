using System;

namespace Meltavex.Security
{
    /// <summary>
    /// A value that encapsulates the result of a security authentication.
    /// </summary>
    [Serializable]
    public class AuthenticationResult
    {
        public readonly String SecurityKey;

        public readonly AuthenticatedUserInformation UserInformation;

        /// <summary>
        /// Neither argument is checked, so either may be null.
        /// </summary>
        public AuthenticationResult(String securityKey, AuthenticatedUserInformation userInformation)
        {
            UserInformation = userInformation;
            SecurityKey = securityKey;
        }
    }
}
