/*
 * WCF contract to list, look up, start and stop services; start and stop take the seconds to wait
 * and return a string.
 */
using System.ServiceModel;

namespace Meltavex.Instrumentation
{
    [ServiceContract]
    public interface IServiceManager
    {
        Service[] GetServices();
        Service[] GetServices(string hint);
        Service GetService(string name);

        string StartService(string name, int secondsToWait);
        string StopService(string name, int secondsToWait);
        string GetServiceState(string name);
    }

}
