/*
 * Defines the WCF service contract of a diagnostics host. It inherits the diagnostics query and
 * state-store interfaces. It adds register methods for self-tests, test collections, ad-hoc data
 * providers, job state stores and sources, and operation state stores and sources, with matching
 * unregister methods for all but the self-tests. The params overloads take several ad-hoc
 * providers in one call.
 */
using System.ServiceModel;
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics
{

    [ServiceContract]
    public interface IDiagnosticsHost : IDiagnostics, IJobStateStore, IOperationStateStore, IAdHocStateStore
    {
        /// <summary>
        /// WCF needs each operation in a contract to have a unique name, so every overload carries
        /// its own explicit Name.
        /// </summary>
        [OperationContract(Name = "Register1")]
        void Register(ISelfTest test);

        [OperationContract(Name = "Register2")]
        void Register(ISelfTestCollection testCollection);

        [OperationContract(Name = "Register3")]
        void Register(params IAdHocDataProvider[] sources);

        [OperationContract(Name = "Unregister1")]
        void UnRegister(params IAdHocDataProvider[] sources);

        [OperationContract(Name = "Register4")]
        void Register(IJobStateStore store);

        [OperationContract(Name = "Register5")]
        void Register(IJobStateSource source);

        [OperationContract(Name = "Unregister2")]
        void UnRegister(IJobStateStore store);

        [OperationContract(Name = "Unregister3")]
        void UnRegister(IJobStateSource source);

        [OperationContract(Name = "Register6")]
        void Register(IOperationStateStoreEx store);

        [OperationContract(Name = "Register7")]
        void Register(IOperationStateSource source);

        [OperationContract(Name = "Unregister4")]
        void UnRegister(IOperationStateStoreEx store);

        [OperationContract(Name = "Unregister5")]
        void UnRegister(IOperationStateSource source);
    }
}
