using System;
using System.Collections.Concurrent;

using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support.Monitors
{
    /// <summary>
    /// This class surfaces the number of elements in a concurrent queue.
    /// </summary>
    public class ConcurrentQueueMonitor<T> : IAdHocDataProvider
    {
        /// <summary>
        /// This constructor is establishing a the shared data provider 
        /// using the provided name as the name of the monitor.
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="queueName"></param>
        public ConcurrentQueueMonitor(ConcurrentQueue<T> queue, string queueName)
        {
            // Every monitor reports under "Queues", so queue names should be distinct.
            Info = new AdHocStateInfo
            {
                Cost = InformationCost.Trivial,
                HelpText = "The number of elements in the queue.",
                Name = queueName,
                Path = "Queues"
            };

            _queue = queue;
        }

        /// <summary>
        /// Manual version of monitor registration with the host.
        /// </summary>
        public void Register()
        {
            // The guard covers only this method. Registering through host.Register directly does
            // not set the flag.
            if (_isRegistered)
                throw new Exception("The monitor has already been registered.");

            DiagnosticsHost.Current.Register(this);
            // The flag is set after the host call, so if registration throws, Register can be
            // called again.
            _isRegistered = true;
        }

        /// <summary>
        /// Callback for fetching state for the monitor.
        /// </summary>
        /// <returns></returns>
        public DiagnosticValue GetValue()
        {
            // Count is read each time a query is made, so it is a snapshot that may change at
            // once.
            return new DiagnosticValue(_queue.Count);
        }

        /// <summary>
        /// Ad-hoc state info providing details about what the monitor watches.
        /// </summary>
        public AdHocStateInfo Info { get; }

        /// <summary>
        /// Queue under examination.
        /// </summary>
        private readonly ConcurrentQueue<T> _queue;

        private bool _isRegistered;
    }
}
