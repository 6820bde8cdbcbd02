using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Represents the diagnostic state of an operation that is taking place on a backplane codebase.
    /// </summary>
    [DataContract]
    [Serializable]
    public class OperationDetail
    {
        /// <summary>
        /// Gets or sets the name of the operation.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the category this operation belongs to.
        /// </summary>
        [DataMember]
        public virtual string Category { get; set; }

        /// <summary>
        /// Gets or sets the sub-category this operation belongs to.
        /// </summary>
        [DataMember]
        public virtual string SubCategory { get; set; }

        /// <summary>
        /// Gets or sets the total number of times this operation was called.
        /// </summary>
        [DataMember]
        public long TotalCalls { get; set; }

        /// <summary>
        /// Gets or sets the total number of operations that completed.
        /// </summary>
        [DataMember]
        public long TotalCompletedOperations { get; set; }

        /// <summary>
        /// Gets or sets the total number of completed operations that failed.
        /// </summary>
        [DataMember]
        public long TotalErrors { get; set; }

        /// <summary>
        /// Gets or sets the total number of completed operations that succeeded.
        /// </summary>
        [DataMember]
        public long TotalSuccesses { get; set; }

        /// <summary>
        /// Gets or sets the total number of in-process operations (neither completed nor failed.)
        /// </summary>
        [DataMember]
        public long OperationsInProcess { get; set; }

        /// <summary>
        /// Gets or sets the success rate (successful/total completed.)
        /// </summary>
        [DataMember]
        public double SuccessRate { get; set; }

        /// <summary>
        /// Gets or sets the UTC time of the last start.
        /// </summary>
        [DataMember]
        public DateTime? LastStartUtc { get; set; }

        /// <summary>
        /// Gets or sets the UTC time of the last success
        /// </summary>
        [DataMember]
        public DateTime? LastSuccessUtc { get; set; }

        /// <summary>
        /// Gets or sets the UTC time of the last error
        /// </summary>
        [DataMember]
        public DateTime? LastErrorUtc { get; set; }

        /// <summary>
        /// Gets or sets the number of operations per second (completed.)
        /// </summary>
        [DataMember]
        public double OperationsPerSecond { get; set; }

        /// <summary>
        /// Gets or sets the number of errors per second.
        /// </summary>
        [DataMember]
        public double ErrorsPerSecond { get; set; }

        /// <summary>
        /// Gets or sets the average duration of time it takes a completed operation.
        /// </summary>
        [DataMember]
        public TimeSpan AverageDuration { get; set; }

        /// <summary>
        /// Gets or sets the maximum amount of time it takes all completed operations.
        /// </summary>
        [DataMember]
        public TimeSpan? MaxDuration { get; set; }

        /// <summary>
        /// Gets or sets the total duration of all operations.
        /// </summary>
        [DataMember]
        public TimeSpan TotalDuration { get; set; }

        /// <summary>
        /// Gets or sets the total duration of successful operations
        /// </summary>
        [DataMember]
        public TimeSpan TotalSuccessDuration { get; set; }

        /// <summary>
        /// Gets or sets the total duration of all failed operations.
        /// </summary>
        [DataMember]
        public TimeSpan TotalErrorDuration { get; set; }

        /// <summary>
        /// Values for the StandardCategoriesEnum.
        /// </summary>
        public class StandardCategories
        {
            /// <summary>
            /// Remote Calls are WCF requests.
            /// </summary>
            public const string RemoteCalls = "Remote Calls";

            /// <summary>
            /// Background Jobs are background jobs.
            /// </summary>
            public const string BackgroundJobs = "Background Jobs";

            /// <summary>
            /// Remoted Calls are remote calls in the context of a provider class.
            /// </summary>
            public const string RemotedCalls = "Remote Calls (Outbound)";

            /// <summary>
            /// Internal operations are internal code operations.
            /// </summary>
            public const string InternalOperations = "Internal Operations";

            /// <summary>
            /// Feature Usage is for logging usage of features.
            /// </summary>
            public const string FeatureUsage = "Feature Usage";

            /// <summary>
            /// Job Activities is for use by the background job service.
            /// </summary>
            public const string JobActivity = "Job Activities";
        }
    }
}
