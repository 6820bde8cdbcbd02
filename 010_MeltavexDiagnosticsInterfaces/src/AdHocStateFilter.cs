using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Describes a filter for ad-hoc states.
    /// </summary>
    [DataContract]
    [Serializable]
    public class AdHocStateFilter
    {
        /// <summary>
        /// Gets or sets the name of the filter.
        /// </summary>
        [DataMember]
        public string Name;

        /// <summary>
        /// Gets or sets the path filter.
        /// </summary>
        [DataMember]
        public string PathFilter { get; set; }

        /// <summary>
        /// Gets or sets the max cost filter.
        /// </summary>
        [DataMember]
        public InformationCost? MaxCost { get; set; }
    }
}
