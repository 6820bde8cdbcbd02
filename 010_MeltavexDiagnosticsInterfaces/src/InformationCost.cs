using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Represents the cost of collecting a piece of information.
    /// </summary>
    [DataContract]
    public enum InformationCost
    {
        /// <summary>
        /// The information is already collected and can be consumed trivially.
        /// </summary>
        [EnumMember] Trivial,

        /// <summary>
        /// The information can be collected easily.
        /// </summary>
        [EnumMember] Inexpensive, 

        /// <summary>
        /// The information is costly to collect and must be created.
        /// </summary>
        [EnumMember] Expensive,

        /// <summary>
        /// The information is too costly to collect easily.
        /// </summary>
        [EnumMember] Prohibitive = 4
    }
}
