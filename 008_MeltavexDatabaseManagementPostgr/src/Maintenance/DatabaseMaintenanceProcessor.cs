using System;
using System.Threading;
using Meltavex.Instrumentation;

namespace Meltavex.Database.Management
{
    /// <summary>
    /// Maintains one database: Run does the nightly work inside the maintenance window, the other
    /// members serve the daily clean-ups.
    /// </summary>
    public abstract class DatabaseMaintenanceProcessor
    {
        /// <summary>
        /// Local time of day at which the maintenance window opens.
        /// </summary>
        public abstract TimeSpan MaintenanceTimeOfDay { get; }

        /// <summary>
        /// How long the maintenance window stays open.
        /// </summary>
        public abstract TimeSpan MaintenanceWindow { get; }

        public abstract MaintenanceOperation[] GetHistory(OperationFilter filter);
        public abstract DatabaseMaintenanceProcessor[] GetProcessors();
        public abstract void Run(CancellationToken cancellationToken);

        public virtual Logging.Context GetContext()
        {
            return new Logging.Context();
        }

        public abstract void DeleteOldDatabaseItems();
        public abstract void ReleaseOldLocks();
        public abstract void AddDailyCleanUpTask(Action cleanupTask);
        public abstract Action[] GetCleanupTasks();
        public abstract void CompressStagedArchives();

        /// <summary>
        /// The window opens every day at MaintenanceTimeOfDay (local time) and lasts
        /// MaintenanceWindow. Before today's opening the window that opened yesterday is given, so a
        /// window running past midnight keeps its start day.
        /// </summary>
        protected bool InMaintenanceWindow(out DateTime windowStart, out DateTime windowEnd)
        {
            var now = DateTime.Now;
            windowStart = now.Date + MaintenanceTimeOfDay;
            if (now < windowStart)
            {
                windowStart = windowStart.AddDays(-1);
            }
            windowEnd = windowStart + MaintenanceWindow;
            return now >= windowStart && now < windowEnd;
        }

        protected Weekdays ConvertDayOfWeekToWeekdays(DayOfWeek dayOfWeek)
        {
            return (Weekdays)(1 << (int)dayOfWeek);
        }
    }
}
