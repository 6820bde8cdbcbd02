using System;
using System.Net.Sockets;
using Meltavex.Security;

using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading.Tasks;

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
        [OperationContract(Name = "AuthenticateByCredentialsUserLocationAsync")]
        Task<AsyncAuthenticationResult> AuthenticateAsync(MeltavexUserCredentials credentials, string userLocation);

        /// <summary>
        /// Authenticates a user by an access token (JWT) from an OpenID Connect provider.
        /// </summary>
        [OperationContract]
        AsyncAuthenticationResult AuthenticateJWT(string accessToken, string userLocation);

        /// <summary>
        /// Validates the certificate and returns the authentication result encrypted for the certificate.
        /// </summary>
        /// <param name="certificateAuthenticationInfo">The raw certificate of the calling machine and its friendly name.</param>
        /// <returns>An certificate with tokenized information</returns>
        [OperationContract]
        byte[] AuthenticateCertificate(CertificateAuthenticationInfo certificateAuthenticationInfo);

        [OperationContract]
        Task<byte[]> AuthenticateCertificateAsync(CertificateAuthenticationInfo certificateAuthenticationInfo);

        /// <summary>
        /// Returns the description of the security challenge of a limited-use token, by parameter UID,
        /// by URL key, or by encrypted parameter UID and salt.
        /// </summary>
        [OperationContract]
        string GetSecurityChallengeDescription(Guid credential);

        [OperationContract]
        Task<string> GetSecurityChallengeDescriptionAsync(Guid credential);

        [OperationContract(Name = "GetSecurityChallengeDescriptionByKey")]
        string GetSecurityChallengeDescription(string key);

        [OperationContract(Name = "GetSecurityChallengeDescriptionByKeyAsync")]
        Task<string> GetSecurityChallengeDescriptionAsync(string key);

        [OperationContract(Name = "GetSecurityChallengeDescriptionByEncryptedGuidSalt")]
        string GetSecurityChallengeDescription(string encryptedGuid, string salt);

        [OperationContract(Name = "GetSecurityChallengeDescriptionByEncryptedGuidSaltAsync")]
        Task<string> GetSecurityChallengeDescriptionAsync(string encryptedGuid, string salt);


        /// <summary>
        /// Notifies the authentication service the user is still active, so the server
        /// can reset the session timeout timer.
        /// </summary>
        [OperationContract]
        DateTime ReportActivity();

        [OperationContract]
        Task<DateTime> ReportActivityAsync();

        /// <summary>
        /// Gets the expiration time (of the last reactivity)
        /// </summary>
        [OperationContract]
        DateTime GetExpiration();

        [OperationContract]
        Task<DateTime> GetExpirationAsync();

        /// <summary>
        /// Tells the session manage to expire this authentication ID
        /// </summary>
        [OperationContract]
        void LogOut();

        [OperationContract]
        Task LogOutAsync();

        /// <summary>
        /// Returns current information about the calling user.
        /// </summary>
        [OperationContract]
        AuthenticatedUserInformation GetCurrentUser();

        [OperationContract]
        Task<AuthenticatedUserInformation> GetCurrentUserAsync();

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

        [OperationContract]
        Task<Guid> GetAuthenticatingSystemIDAsync();

        /// <summary>
        /// Returns a unique identifier for the ticket.
        /// </summary>
        /// <remarks>
        /// This ticket can be used to interrupt the user session on the server from another client.
        /// It is a unique identifier of the user session as requested when the session was formed.
        /// </remarks>
        [OperationContract]
        Guid GetAuthenticationTicket();

        [OperationContract]
        Task<Guid> GetAuthenticationTicketAsync();

    }
}
