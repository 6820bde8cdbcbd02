using System;

namespace Meltavex.Security
{
    public interface IAuthenticationInternal : IAuthentication
    {
        /// <summary>
        /// Whether this checks product or feature licensing depends on ShouldValidateLicense.
        /// </summary>
        AuthenticationToken AuthenticateService();
        /// <summary>
        /// The timeout is looked up per session, so two sessions of the same user are queried
        /// separately.
        /// </summary>
        TimeSpan GetInactivityTimeoutBySessionId(Guid sessionId);
        System.Threading.Tasks.Task<TimeSpan> GetInactivityTimeoutBySessionIdAsync(Guid sessionId);
        AuthenticatedUserInformation GetUserForKey(string securityKey);
        /// <summary>
        /// Activity can be reported by token or by session ID string. Each form has an async twin
        /// that should give the same result.
        /// </summary>
        DateTime ReportActivity(AuthenticationToken authenticationToken);
        System.Threading.Tasks.Task<DateTime> ReportActivityAsync(AuthenticationToken authenticationToken);
        DateTime ReportActivity(string sessionID);
        System.Threading.Tasks.Task<DateTime> ReportActivityAsync(string sessionID);

        /// <summary>
        /// Gets and persists a (new or existing based on keyLength) <see cref="LimitedUseToken"/>.
        /// </summary>
        /// <param name="parameters">The parameters to store. Will be encoded in the resulting URL.</param>
        /// <param name="auditAs">The audit as value to store. Will not be encoded in the resulting URL. When the token is used by an anonymous user the user information in the log will default to this value.</param>
        /// <param name="baseUrl">The URL to use as a base for the security token URL.</param>
        /// <param name="keyLength">Optional. The link key length used to match an existing, non-expired link. Null will create a new key. 0 or a negative number will lookup the default key length from the configuration.</param>
        /// <param name="expireUTC">Optional. The date to expire the limited use token, in UTC time.</param>
        /// <param name="maxUses">Optional. The maximum number of uses that the limited use token can be used.</param>
        /// <param name="requiredResponse">Optional. If provided, the URL will only be accepted if the request contains a matching querystring named "response".</param>
        /// <param name="responseCaseInsensitive">Optional. If set, the value for requiredResponse will be case insensitive. Defaults to true.</param>
        /// <param name="lockoutAttemptThreshold">Optional. If set, the number of attempts a <see cref="LimitedUseToken"/> can be invoked with an incorrect response before it can no longer be accessed.</param>
        /// <returns>The URL containing the security token URL.</returns>
        string GetLimitedUseTokenUrl(string parameters, string auditAs, string baseUrl, int? keyLength = null, DateTime? expireUTC = null, int? maxUses = null, string requiredResponse = null, bool responseCaseInsensitive = true, int? lockoutAttemptThreshold = null);

        /// <summary>
        /// If set, tells the <see cref="IAuthenticationInternal.AuthenticateService"/> method to
        /// check for product or feature based authorization. Should only be set to true
        /// in services that can function without an SSO Server (but would like to SSO integrate when the SSO Server is available), 
        /// or are using system scheduled tasks and would like to limit calls by features when the instance has been configured.
        /// </summary>
        bool ShouldValidateLicense { get; set; }
    }
}
