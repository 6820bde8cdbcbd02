/*
 * Exposes one background job's current activity as a value under "Background Tasks", named after
 * the job's FriendlyName with " Activity" appended. MonitorBackgroundJobs creates one of these for
 * each managed job.
 */
using Meltavex.BackgroundJobs;
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support
{
    internal class JobActivityStateReporter : IAdHocDataProvider
    {
        private readonly IBackgroundJob2 _job;

        public JobActivityStateReporter(IBackgroundJob2 job)
        {
            _job = job;
            // FriendlyName is read only here, so a later change to it does not reach Name or
            // HelpText.
            _info = new AdHocStateInfo
            {
                Cost = InformationCost.Inexpensive,
                Name = $"{_job.FriendlyName} Activity",
                Path = "Background Tasks",
                HelpText = $"Get current activity and start time for {_job.FriendlyName}."
            };
        }

        AdHocStateInfo IAdHocDataProvider.Info => _info;
        private readonly AdHocStateInfo _info;

        /// <summary>
        /// Cost is Inexpensive, so every query calls into the job itself.
        /// </summary>
        DiagnosticValue IAdHocDataProvider.GetValue()
        {
            var value = _job.GetJobActivity();
            return new DiagnosticValue(value);
        }
    }
}
