using System;

using Meltavex.Instrumentation.Tasks;
using Meltavex.BackgroundJobs;
using Meltavex.Diagnostics.Interfaces;
using Meltavex.Common.Remoting;

namespace Meltavex.Diagnostics.Service.Support
{
    /// <summary>
    /// This class contains useful support for hooking standard
    /// service level monitors to the diagnostics host such
    /// as job monitors, self test activities, activity state values
    /// etc.
    /// </summary>
    public static class DiagnosticHostExtensions
    {
        /// <summary>
        /// Allows your service to report the progress of its
        /// startup tasks. See <see cref="TaskManager"/> for 
        /// details.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="taskManager"></param>
        public static void MonitorStartupTasks(this IDiagnosticsHost host, TaskManager taskManager)
        {
            // The second argument becomes the provider path "Start Up Tasks", because TasksMonitor
            // appends " Tasks" to it.
            var monitor = new TasksMonitor(taskManager, "Start Up");
            // TasksMonitor does not register itself, so its providers only become visible through
            // this call.
            host.Register(monitor.GetDataProviders());
        }

        /// <summary>
        /// Allows your service to report the progress of its
        /// background jobs. See <see cref="BackgroundJobManager"/> for 
        /// details.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="jobManager"></param>
        public static void MonitorBackgroundJobs(this IDiagnosticsHost host, BackgroundJobManager jobManager)
        {
            // this reports on all job states
            var monitor = new JobMonitor(jobManager);
            // JobMonitor looks up the manager's jobs on every query, so jobs added later still
            // appear in the overall states.
            host.Register(monitor);

            // this reports on individual job activity states
            foreach (var job in jobManager.GetManagedBackgroundJobs())
            {
                // The job list is read once, here. A job added after this call gets no activity
                // reporter.
                host.Register(new JobActivityStateReporter((IBackgroundJob2)job));
            }
        }

        /// <summary>
        /// Sets the current state of the service to 
        /// one of the values defined in <see cref="ServiceState"/>.
        /// If an alternate representation is set it will be overridden
        /// to enforce the enum value.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="state">Any value of <see cref="ServiceState"/></param>
        public static void SetServiceState(this IDiagnosticsHost host, ServiceState state)
        {
            // The tracker registers its "Current State" provider when it is created. Creating it
            // only once keeps repeated calls from registering it again.
            if (ServiceStateTracker.Current == null)
                ServiceStateTracker.Current = new ServiceStateTracker(host);
            // This only stores the value. The provider reads it each time it is queried.
            ServiceStateTracker.Current.CurrentState = state;
        }

        /// <summary>
        /// Enables standard server mode tracking and makes it available
        /// through the managed diagnostics host the host.
        /// </summary>
        /// <param name="host"></param>
        public static void PublishServerMode(this IDiagnosticsHost host)
        {
            // Each tracker registers its provider in its constructor. These checks create each
            // tracker at most once per process.
            if (ServerModeTracker.Current == null)
                ServerModeTracker.Current = new ServerModeTracker(host);
            if (PreferredBackupServerTracker.Current == null)
                PreferredBackupServerTracker.Current = new PreferredBackupServerTracker(host);
        }

        /// <summary>
        /// Adds standard monitors for current connect points. These are
        /// the "hosts" that will used for outbound calls.
        /// </summary>
        /// <param name="host"></param>
        public static void EnableConnectPointDiagnostics(this IDiagnosticsHost host)
        {
            // This method has no guard, so calling it twice registers every helper again.
            host.Register(new DefaultConnectPointDiagnosticsHelper());
            host.Register(new ConnectPointDiagnosticsHelper("TELBEVEX"));
            host.Register(new ConnectPointDiagnosticsHelper("Object Store"));
            host.Register(new ConnectPointDiagnosticsHelper("Site Management"));
        }

        /// <summary>
        /// This function adds a self test to the host that will watch for restart files
        /// and report a failure when one is found so that the service gets restarted.
        /// </summary>
        /// <param name="host"></param>
        public static void EnableFileBasedRestartsViaSelfTests(this IDiagnosticsHost host)
        {
            // Each registration creates a separate test instance that watches the same restart
            // file path.
            host.Register(new RestartFileSelfTest());
        }
    }
}
