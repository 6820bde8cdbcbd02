/*
 * Read-only queries about limited use tokens, each in a synchronous and an async form. Given a
 * token's string key or parameter GUID, they report whether its security challenge is case
 * insensitive and what its challenge description is; GetAuditAsName takes a nullable limited-use
 * ID.
 */
using System;
using System.Threading.Tasks;

namespace Meltavex.Security.Server.InternalInterfaces;

public interface IReadLimitedUseTokensDetails
{
    bool SecurityChallengeCaseInsensitive(string key);
    Task<bool> SecurityChallengeCaseInsensitiveAsync(string key);
    bool SecurityChallengeCaseInsensitive(Guid parameterUID);
    Task<bool> SecurityChallengeCaseInsensitiveAsync(Guid parameterUID);
    string GetSecurityChallengeDescription(string key);
    Task<string> GetSecurityChallengeDescriptionAsync(string key);
    string GetSecurityChallengeDescription(Guid parameterUID);
    Task<string> GetSecurityChallengeDescriptionAsync(Guid parameterUID);
    string GetAuditAsName(long? limitedUseID);
    Task<string> GetAuditAsNameAsync(long? limitedUseID);
}
