using Meltavex.Security.Server.InternalInterfaces;

namespace Meltavex.Security.Implementation.InternalInterfaces
{
    /// <summary>
    /// What the server reads and changes of limited-use tokens.
    /// </summary>
    public interface ILimitedUseTokensDataInternal : IReadLimitedUseTokensDetails, IChangeLimitedUseTokens
    {
    }
}
