using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// A job state is an operation detail whose Category defaults to "Background Jobs". This is a
    /// separate literal equal to StandardCategories.BackgroundJobs, so changing one does not change
    /// the other.
    /// </summary>
    [DataContract]
    [Serializable]
    public class JobState :OperationDetail
    {
        /// <summary>
        /// Gets or sets the thread ID of the job.
        /// </summary>
        [DataMember]
        public int? ThreadID { get; set; }

        /// <summary>
        /// Gets or sets the time that valid information was last seen.
        /// </summary>
        [DataMember]
        public DateTime? NextActionUtc { get; set; }

        /// <summary>
        /// Gets or sets the category of the jobs this state is describing.
        /// </summary>
        [DataMember]
        public override string Category { get; set; } = "Background Jobs";
    }
}
