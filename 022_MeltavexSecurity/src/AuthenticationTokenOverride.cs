/*
 * Temporarily attaches the current authentication token through AuthenticationHelper and puts back
 * an earlier key on disposal. The constructor saves the key held for the token's SystemID and then
 * attaches the token. Dispose re-attaches that saved key. Current returns an explicitly set token,
 * or AuthenticationHelper.CurrentUserToken when none is set.
 */
using System;
using Meltavex.Security.Exceptions;
using Meltavex.Instrumentation;

namespace Meltavex.Security {

    public class AuthenticationTokenOverride : IDisposable {
        private string _storedKey;

        public AuthenticationTokenOverride() {
            if (Current == null) {
                throw new ApplicationException("There is currently no default authentication token available.");
            }

            try {
                // If GetSecurityKey throws AuthenticationException, _storedKey stays null and
                // Dispose restores nothing.
                _storedKey = AuthenticationHelper.GetSecurityKey(Current.SystemID);
            } catch (AuthenticationException) {
                // do nothing
            }
            AuthenticationHelper.Attach(Current);
        }

        private static AuthenticationToken _Current = null;
        public static AuthenticationToken Current {
            get {
                if (_Current == null) {
                    return AuthenticationHelper.CurrentUserToken;
                }
                return _Current;
            }
            set { _Current = value; }
        }

        public void Dispose() {
            if (_storedKey != null) {
                AuthenticationHelper.Attach(Current.SystemID, _storedKey);
            }
        }
    }
}
