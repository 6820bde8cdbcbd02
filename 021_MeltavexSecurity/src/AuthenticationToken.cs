/*
 * Bundles what a signed-in client needs to call the server again: the store it authenticated
 * against, that store's system ID, the security key and the user information. These values are
 * fixed at construction. Only LastValid changes: AuthenticationHelper.ReportActivity writes it,
 * and IsValid reads it to skip server calls within a minute.
 */
using System;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents the basic authentication container that will be passed around by clients as evidence of their authenticity on the server for communication with the server.
    /// </summary>
    public class AuthenticationToken
    {
        #region Public Constructors

        public AuthenticationToken(IAuthentication authStore, Guid systemID, string securityKey, AuthenticatedUserInformation userInfo)
        {
            _authenticationStore = authStore;
            _systemID = systemID;
            _securityKey = securityKey;
            _userInformation = userInfo;
        }

        /// <summary>
        /// Builds a token for an existing key by asking the store for its system ID and current
        /// user, which costs two store calls instead of taking the values as arguments.
        /// </summary>
        public AuthenticationToken(IAuthentication authStore, string securityKey)
        {
            _authenticationStore = authStore;
            _systemID = authStore.GetAuthenticatingSystemID();
            _securityKey = securityKey;
            _userInformation = authStore.GetCurrentUser();
        }

        #endregion

        #region Public Properties

        public IAuthentication AuthenticationStore
        {
            get { return _authenticationStore; }
        }

        private IAuthentication _authenticationStore;

        public Guid SystemID
        {
            get { return _systemID; }
        }

        private Guid _systemID = Guid.Empty;

        public string SecurityKey
        {
            get { return _securityKey; }
        }

        private string _securityKey;

        public AuthenticatedUserInformation UserInformation
        {
            get { return _userInformation; }
        }

        private AuthenticatedUserInformation _userInformation;

        #endregion
        #region Internal Properties

        internal DateTime LastValid
        {
            get { return _lastValid; }
            set { _lastValid = value; }
        }

        /// <summary>
        /// Starts at construction time, so IsValid without forceCurrent accepts a new token for its
        /// first minute without contacting the store.
        /// </summary>
        private DateTime _lastValid = DateTime.Now;

        #endregion
    }
}
