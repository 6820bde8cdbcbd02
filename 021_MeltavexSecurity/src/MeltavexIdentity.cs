/*
 * Supplies an IIdentity whose authentication state and user details all come from a held
 * AuthenticationToken, plus an IPrincipal that wraps such an identity. An identity built without a
 * token, as AnonymousUser returns, reports itself as not authenticated.
 */
using System;
using System.Security.Principal;

namespace Meltavex.Security
{
    public class MeltavexIdentity : IIdentity
    {
        #region Properties

        public AuthenticationToken AuthenticationToken { get; protected set; }
        public string AuthenticationType { get { return "Custom Authentication"; } }
        public bool IsAuthenticated { get { return AuthenticationToken != null; } }
        /// <summary>
        /// UserID and Name read through the token with no null check, so on an identity without a
        /// token they throw; test IsAuthenticated first.
        /// </summary>
        public int UserID { get { return this.AuthenticationToken.UserInformation.UserID; } }
        public string Name { get { return this.AuthenticationToken.UserInformation.UserName; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Each access builds a new identity with a null token.
        /// </summary>
        public static MeltavexIdentity AnonymousUser{get{return new MeltavexIdentity();}}
            
        protected MeltavexIdentity() {}

        public MeltavexIdentity(AuthenticationToken token)
        {
            this.AuthenticationToken = token;
        }

        #endregion
    }

    /// <summary>
    /// Principal that wraps a MeltavexIdentity; role checks are not provided by this class.
    /// </summary>
    public class MeltavexPrincipal : IPrincipal
    {
        #region Protected Variables

        protected MeltavexIdentity _identity;

        #endregion

        #region Methods and Properties

        public IIdentity Identity { get { return _identity; } }
        public bool IsInRole(string role) { throw new NotImplementedException(); }

        #endregion

        #region Constructors

        public MeltavexPrincipal(MeltavexIdentity identity)
        {
            _identity = identity;
        }

        #endregion
    }
}
