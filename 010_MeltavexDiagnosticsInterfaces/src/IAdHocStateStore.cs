using System.ServiceModel;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Interface for storing Ad-Hoc state information.
    /// </summary>
    [ServiceContract]
    public interface IAdHocStateStore   
    {
        /// <summary>
        /// Gets the ad-hoc properties the store knows about.
        /// </summary>
        /// <param name="filter">The filter to apply to querying the ad-hoc properties.</param>
        /// <returns>An array of ad-hoc properties that could be collected.</returns>
        [OperationContract]
        AdHocStateInfo[] GetAdHocProperties(AdHocStateFilter filter);

        /// <summary>
        /// Gets the current values of all ad-hoc properties.
        /// </summary>
        /// <param name="filter">The filter to apply to querying the ad-hoc properties.</param>
        /// <returns>An array of populated ad-hoc states.</returns>
        [OperationContract]
        AdHocState[] GetAdHocStates(AdHocStateFilter filter);

        /// <summary>
        /// Gets the current value for a specific ad-hoc state.
        /// </summary>
        /// <param name="info">The point of collection for the state.</param>
        /// <returns>The state's value.</returns>
        [OperationContract]
        AdHocState GetAdHocState(AdHocStateInfo info);
    }
}
