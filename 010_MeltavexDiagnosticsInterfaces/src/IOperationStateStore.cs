using System.ServiceModel;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Interface into a store of operation state.
    /// </summary>
    [ServiceContract]
    public interface IOperationStateStore
    {
        /// <summary>
        /// Gets a list of qualifiers that meet the provided filter.
        /// </summary>
        /// <param name="filter">The filter to apply to the qualifiers.</param>
        /// <returns>A list of qualifiers (categories, sub-categories and names).</returns>
        [OperationContract]
        OperationQualifier[] GetOperationQualifiers(OperationFilter filter);

        /// <summary>
        /// Gets the various categories of operation details.
        /// </summary>
        /// <param name="includeJobs">A value indicating whether to include the Jobs category of data.</param>
        /// <returns>An array of categories.</returns>
        [OperationContract]
        string[] GetCategories(bool includeJobs);

        /// <summary>
        /// Gets the sub category names for a given parent category name.
        /// </summary>
        /// <param name="category">The category to get sub categories of.</param>
        /// <returns>The list of sub categories for the given category.</returns>
        [OperationContract]
        string[] GetSubCategories(string category);

        /// <summary>
        /// Gets a specific operation's detail information.
        /// </summary>
        /// <param name="qualifier">The qualifier for which operation to get.</param>
        /// <returns>The details of the operation.</returns>
        [OperationContract]
        OperationDetail GetOperationDetail(OperationQualifier qualifier);

        /// <summary>
        /// Gets the collection of operation details for all operations that meet the
        /// criteria specified in the filter.
        /// </summary>
        /// <param name="filter">The filter to apply to the list.</param>
        /// <returns>An array of operation details.</returns>
        [OperationContract]
        OperationDetail[] GetOperationDetails(OperationFilter filter);
    }

    /// <summary>
    /// Describes a more full contract of the operation state store.
    /// </summary>
    /// <remarks>
    /// This adds functionality that's recommended but only required if you'd like informational
    /// errors to be distinct from operational errors.
    /// </remarks>
    [ServiceContract]
    public interface IOperationStateStoreEx : IOperationStateStore
    {
        /// <summary>
        /// Checks to see if there's any information regarding an operation.
        /// If there is, returns true, otherwise returns false.
        /// </summary>
        /// <param name="qualifier">The qualifier to check for information about.</param>
        /// <returns>Whether information about it is present or not.</returns>
        [OperationContract]
        bool HasInfoOnOperation(OperationQualifier qualifier);
    }
}
