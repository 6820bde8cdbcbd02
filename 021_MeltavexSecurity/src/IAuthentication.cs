using System;
using System.Net.Sockets;
using Meltavex.Security;

using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// WCF contract for logging in and managing a session. Only Authenticate and
    /// AuthenticateCertificate take credentials; every other operation acts on the session of the
    /// calling channel.
    /// </summary>
    [ServiceContract]
    public interface IAuthentication
    {
        /// <summary>
        /// Authenticates a user.
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="userLocation"></param>
        /// <param name="userInformation">(out) user information using this current authentication ticket</param>
        /// <returns>The authentication ticket for the user</returns>
        [OperationContract]
        string Authenticate(MeltavexUserCredentials credentials, string userLocation, out AuthenticatedUserInformation userInformation);

        /// <summary>
        /// Validates the certificate and return a certificate specified to the calling user.
        /// </summary>
        /// <param name="certificate">The certificate of the calling machine.</param>
        /// <param name="userLocation">friendly name of the calling machine.</param>
        /// <returns>An certificate with tokenized information</returns>
        [OperationContract]
        byte[] AuthenticateCertificate(X509Certificate2 certificate, string userLocation);

        

        /// <summary>
        /// Notifies the authentication service the user is still active, so the server
        /// can reset the session timeout timer.
        /// </summary>
        [OperationContract]
        DateTime ReportActivity();

        /// <summary>
        /// Gets the expiration time (of the last reactivity)
        /// </summary>
        [OperationContract]
        DateTime GetExpiration();

        /// <summary>
        /// Tells the session manage to expire this authentication ID
        /// </summary>
        [OperationContract]
        void LogOut();

        /// <summary>
        /// Returns current information about the calling user.
        /// </summary>
        [OperationContract]
        AuthenticatedUserInformation GetCurrentUser();

        /// <summary>
        /// Returns a unique identifier for the authenticating system.
        /// </summary>
        /// <remarks>
        /// Clients that store a list of per-user server identities should
        /// also store the authenticating system ID, which can then be 
        /// used when the client determines its user identity.
        /// </remarks>
        [OperationContract]
        Guid GetAuthenticatingSystemID();

        /// <summary>
        /// Returns a unique identifier for the ticket.
        /// </summary>
        /// <remarks>
        /// This ticket can be used to interrupt the user session on the server from another client.
        /// It is a unique identifier of the user session as requested when the session was formed.
        /// </remarks>
        [OperationContract]
        Guid GetAuthenticationTicket();

    }
}
