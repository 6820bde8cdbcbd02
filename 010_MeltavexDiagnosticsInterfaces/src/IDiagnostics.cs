using System.ServiceModel;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// An interface that represents the exposed operations of this diagnostics service.
    /// </summary>
    [ServiceContract]
    public interface IDiagnostics : IJobStateStore, IOperationStateStore, IAdHocStateStore
    {
        /// <summary>
        /// Gets the identification information for this codebase.
        /// </summary>
        /// <returns>The current identification information.</returns>
        [OperationContract]
        ApplicationIdentification GetIdentification();

        /// <summary>
        /// Gets or sets a value indicating tracing is turned on.
        /// </summary>
        bool Tracing { get; set; }

        /// <summary>
        /// Gets a value indicating whether tracing is turned on.
        /// </summary>
        /// <returns>Whether tracing is currently on.</returns>
        [OperationContract]
        bool GetTracing();

        /// <summary>
        /// Sets whether tracing should be on or not.
        /// </summary>
        /// <param name="tracing">Whether tracing should be on or not.</param>
        [OperationContract]
        void SetTracing(bool tracing);

        /// <summary>
        /// Causes the service to run any self-tests it supports.
        /// </summary>
        [OperationContract]
        void RunSelfTests();

        /// <summary>
        /// Gets the username that this service is operating under.
        /// </summary>
        /// <returns>The username of this service as formatted in "domain\username" format.</returns>
        [OperationContract]
        string GetUserName();

        /// <summary>
        /// Does a ping test of this service.
        /// </summary>
        [OperationContract]
        void TestConnection();
    }
}
