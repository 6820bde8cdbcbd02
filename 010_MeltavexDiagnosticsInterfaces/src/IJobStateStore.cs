using System.ServiceModel;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Interface for recording and reporting on the progress of
    /// background operations running on a codebase.
    /// </summary>
    [ServiceContract]
    public interface IJobStateStore
    {
        /// <summary>
        /// Gets the names of the known jobs.
        /// </summary>
        /// <returns>A sorted array of job names.</returns>
        [OperationContract]
        string[] GetJobNames();

        /// <summary>
        /// Gets the state of a specific job.
        /// </summary>
        /// <param name="jobName">The name of the job to get the state of.</param>
        /// <returns>The current state of the job.</returns>
        [OperationContract]
        JobState GetJobState(string jobName);

        /// <summary>
        /// Gets data for all jobs from the list provided to return the state data about them
        /// all of them known. Missing jobs will be of a zero state with null date/times
        /// and zero values.
        /// </summary>
        /// <param name="jobNames">The job names to return information about.</param>
        /// <returns>An array of job states.</returns>
        [OperationContract]
        JobState[] GetJobStates(string[] jobNames);

        /// <summary>
        /// Gets the job state all jobs currently being tracked.
        /// </summary>
        [OperationContract]
        JobState[] GetAllJobStates();
    }
}
