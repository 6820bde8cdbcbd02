using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Represents a qualifier for an operation that's being diagnostic-reported about.
    /// </summary>
    [DataContract]
    [Serializable]
    public class OperationQualifier
    {
        /// <summary>
        /// Gets or sets the category of the operation.
        /// </summary>
        /// <remarks>
        /// Categories can be collections of sub-categories or collections of operations.
        /// </remarks>
        [DataMember]
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the sub-category of the operation.
        /// </summary>
        /// <remarks>
        /// Sub categories are, at most, a collection of operations.
        /// </remarks>
        [DataMember]
        public string SubCategory { get; set; }

        /// <summary>
        /// Gets or sets the name of the operation.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
    }
}
