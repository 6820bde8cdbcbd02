namespace Meltavex.Remote.Client
{
    /// <summary>
    /// Describes where a server is reached; ConnectPoint is the implementation the remoting helpers take.
    /// </summary>
    public interface IConnectionInfo
    {
    }
}
