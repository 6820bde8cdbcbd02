/*
 * Write operations for limited use tokens: saving a token and updating its parameters by string
 * key or parameter GUID. Each update passes a callback that receives the token and returns a
 * string.
 */
using System;
using System.Threading.Tasks;

namespace Meltavex.Security.Server.InternalInterfaces;

public interface IChangeLimitedUseTokens
{
    void SaveLimitedUseToken(LimitedUseToken lut);
    void UpdateLimitedUseTokenParameters(string key, Func<LimitedUseToken, string> update);
    Task UpdateLimitedUseTokenParametersAsync(string key, Func<LimitedUseToken, string> update);
    void UpdateLimitedUseTokenParameters(Guid parameterUID, Func<LimitedUseToken, string> update);
    Task UpdateLimitedUseTokenParametersAsync(Guid parameterUID, Func<LimitedUseToken, string> update);
}
