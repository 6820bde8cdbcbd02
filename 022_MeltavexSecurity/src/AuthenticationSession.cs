/*
 * Holds one authenticated session: its ID, the user's information and a UTC expiry. The
 * constructor converts a local-kind expiry to UTC and keeps an unspecified-kind value as given.
 * For system users it replaces the expiry with DateTime.MaxValue converted to UTC.
 */
using System;

namespace Meltavex.Security
{
    public class AuthenticationSession
    {
        public readonly Guid SessionID;
        public DateTime ExpirationUTC;
        public readonly AuthenticatedUserInformation UserInformation;

        private readonly DateTime _systemExpiration = DateTime.MaxValue.ToUniversalTime();

        public AuthenticationSession(Guid sessionID, DateTime expirationUTC, AuthenticatedUserInformation userInfo)
        {
            SessionID = sessionID;

            if (expirationUTC.Kind == DateTimeKind.Local)
            {
                expirationUTC = expirationUTC.ToUniversalTime();
            }

            // SYSTEM user sessions are set to a near infinite expiration
            ExpirationUTC = userInfo.IsSystem ? _systemExpiration : expirationUTC;

            UserInformation = userInfo;
        }
    }
}
