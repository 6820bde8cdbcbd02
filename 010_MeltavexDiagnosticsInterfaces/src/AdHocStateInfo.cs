using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Describes information about an ad-hoc state.
    /// </summary>
    [DataContract]
    [Serializable]
    public class AdHocStateInfo
    {
        /// <summary>
        /// Gets or sets the path to the ad-hoc state.
        /// </summary>
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the name of the ad-hoc state.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets the full name of the ad-hoc state.
        /// </summary>
        public string FullName
        {
            // This is not a data member, so each side computes it from Path and Name. For example,
            // "a/b" and "x" give "a/b:x", and a null part becomes empty.
            get { return Path + ":" + Name; }
        }

        /// <summary>
        /// Gets or sets a description of the ad-hoc state.
        /// </summary>
        [DataMember]
        public string HelpText { get; set; }

        /// <summary>
        /// Gets or sets the cost of collecting this state.
        /// </summary>
        [DataMember]
        public InformationCost Cost { get; set; }
    }
}
