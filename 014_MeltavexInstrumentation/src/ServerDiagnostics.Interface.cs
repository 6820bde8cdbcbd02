/*
 * Server diagnostics contract that adds server name, SQL instance details and the server's
 * operating mode to application diagnostics.
 */
using System.ServiceModel;

namespace Meltavex.Instrumentation
{
    [ServiceContract]
    public interface IServerDiagnostics : IApplicationDiagnostics
    {
        string GetServerName();
        string GetSqlInstanceInfo();
        ServerMode GetServerMode();
    }

    public enum ServerMode
    {
        Active,
        Backup,
        Isolated,
    }
}
