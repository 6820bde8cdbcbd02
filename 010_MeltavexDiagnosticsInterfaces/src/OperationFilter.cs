using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Describes a filter to apply to the collection of operations being tracked.
    /// </summary>
    [DataContract]
    [Serializable]
    public class OperationFilter
    {
        /// <summary>
        /// Gets or sets a value indicating whether to include jobs in the response.
        /// </summary>
        [DataMember]
        public bool IncludeJobs;

        /// <summary>
        /// Gets or sets the category to filter for.
        /// </summary>
        [DataMember]
        public string Category;

        /// <summary>
        /// Gets or sets the sub category to filter for.
        /// </summary>
        [DataMember]
        public string SubCategory;
    }
}
