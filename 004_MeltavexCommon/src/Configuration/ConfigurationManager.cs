/*
 * Polls a configuration store on a timer and hands each configuration it returns to the processors
 * registered for that configuration's type. Add and Remove keep a processor list for each type.
 * Each poll builds a filter from the site code, the product and application names, and the last
 * receipt held for every registered type. Each configuration delivered is run through its
 * processors, its receipt is recorded, and a success or failure acknowledgement is sent back to
 * the store. Retrieval, processing and acknowledgement errors are reported through the static
 * ConfigurationError event and are not thrown from the polling thread; progress goes to
 * ConfigurationEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Threading;
using Meltavex.Common.Remoting;
using System.ServiceModel;

namespace Meltavex.Common.Configuration
{
    public static class ConfigurationManager
    {
        public class ConfigurationErrorArgs : EventArgs
        {
            public Exception Exception;
            public ConfigurationErrorArgs(Exception ex)
            {
                this.Exception = ex;
            }
        }
        public class ConfigurationEventArgs : EventArgs
        {
            public string Message;
            /// <summary>
            /// Set only by the two-argument constructor, so it is null for events raised with just
            /// a message.
            /// </summary>
            public readonly string Details;
            public ConfigurationEventArgs(string msg)
            {
                this.Message = msg;
            }
            public ConfigurationEventArgs(string msg, string details)
                : this(msg)
            {
                this.Details = details;
            }
        }

        public static event EventHandler<ConfigurationErrorArgs> ConfigurationError;
        public static event EventHandler<ConfigurationEventArgs> ConfigurationEvent;

        #region Declarations
        /// <summary>
        /// With waitForInitialProcessing the first timer tick comes one full interval after Start.
        /// Without it the first tick is immediate and later ticks follow every minute.
        /// </summary>
        private static TimeSpan ProcessingInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Keyed by ConfigurationType. Every access locks this dictionary itself, while _lock only
        /// serializes whole polling runs.
        /// </summary>
        private static readonly Dictionary<string, List<IConfigurationProcessor>> _processors
            = new Dictionary<string, List<IConfigurationProcessor>>();

        /// <summary>
        /// Values can be null: Add stores null for a type until a configuration of that type has
        /// been processed.
        /// </summary>
        private static readonly Dictionary<string, ConfigurationReceipt> _receipts
            = new Dictionary<string, ConfigurationReceipt>();

        private static Timer _automaticUpdates = null;
        private static bool _automaticUpdatesStarted = false;
        private static readonly object _startLock = new object();
        private static readonly object _lock = new object();
        /// <summary>
        /// Set only inside _lock but read before taking it, so a timer tick that arrives during a
        /// running poll returns at once instead of queueing behind the lock.
        /// </summary>
        private static bool _isBusy = false;
        #endregion

        #region Setup
        /// <summary>
        /// Several processors may share one type and run in the order they were added. Duplicates
        /// are not checked, so adding the same instance twice makes it process each configuration
        /// twice.
        /// </summary>
        public static void Add(IConfigurationProcessor processor)
        {
            lock (_processors)
            {
                // clear receipt so that config will always be delivered
                _receipts[processor.ConfigurationType] = null;
                if (!_processors.ContainsKey(processor.ConfigurationType))
                {
                    _processors[processor.ConfigurationType] = new List<IConfigurationProcessor>();
                }

                _processors[processor.ConfigurationType].Add(processor);
            }
        }

        /// <summary>
        /// The type's key, its possibly empty list and its receipt are left in place, so later
        /// polls still request that type. A configuration of that type then runs through no
        /// processors and is acknowledged as successful.
        /// </summary>
        public static void Remove(IConfigurationProcessor processor)
        {
            lock (_processors)
            {
                if (_processors.ContainsKey(processor.ConfigurationType))
                {
                    _processors[processor.ConfigurationType].Remove(processor);
                }
            }
        }
        #endregion

        #region Execution
        /// <summary>
        /// Passing no store makes the store property resolve a remote store through
        /// ConnectPointManager every time it is read.
        /// </summary>
        public static void Start(bool waitForInitialProcessing)
        {
            Start(null, waitForInitialProcessing);
        }

        /// <summary>
        /// Only the first call has any effect. When waiting, the first poll runs on the caller's
        /// thread, and its retrieval and processing errors go to ConfigurationError instead of
        /// making Start throw.
        /// </summary>
        public static void Start(IConfigurationStore store, bool waitForInitialProcessing)
        {
            try
            {
                lock (_startLock)
                {
                    if (_automaticUpdatesStarted)
                        // already running, do nothing
                        return;
                    _automaticUpdatesStarted = true;
                }

                _store = store;

                if (waitForInitialProcessing)
                {
                    // block until the first processing run completes
                    checkForConfigChanges(null);
                    // A poll has just finished here, so the timer waits one full interval before
                    // its first tick.
                    _automaticUpdates = new Timer(checkForConfigChanges, null, ProcessingInterval, ProcessingInterval);
                }
                else
                {
                    // A due time of zero starts the first poll on a thread-pool thread at once,
                    // and Start returns without waiting for it.
                    _automaticUpdates = new Timer(checkForConfigChanges, null, TimeSpan.Zero, ProcessingInterval);
                }

                triggerConfigurationEvent("Automatic configuration updating started successfully.");
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error starting the configuration manager.", ex);
            }
        }

        /// <summary>
        /// Disposing the timer stops further ticks but does not wait for a poll that is already
        /// running.
        /// </summary>
        public static void Stop()
        {
            if (_automaticUpdates != null)
            {
                _automaticUpdates.Dispose();
                _automaticUpdates = null;
            }

            triggerConfigurationEvent("Automatic configuration updating has been stopped.");
        }
        #endregion

        #region Status/Information
        /// <summary>
        /// The snapshot is taken under _lock, so it never reflects a poll that is halfway through.
        /// Types registered but not yet processed appear as null entries.
        /// </summary>
        public static ConfigurationReceipt[] GetCurrentConfigurationReceipts()
        {
            List<ConfigurationReceipt> currentList = new List<ConfigurationReceipt>();
            lock (_lock)
            {
                currentList.AddRange(_receipts.Values);
            }

            return currentList.ToArray();
        }
        #endregion

        #region Core methods
        private static IConfigurationStore _store;
        /// <summary>
        /// Resolution order: the local preferred connect point when TryGetPreferredConnectPoint
        /// finds one, otherwise the preferred connect point for this product's name. The
        /// "ConfigurationStore" remote object is then looked up on it. Nothing is cached, so each
        /// read repeats the lookup.
        /// </summary>
        static IConfigurationStore store
        {
            get
            {
                if (_store != null)
                {
                    return _store;
                }
                ConnectPoint cp = null;
                if (!ConnectPointManager.TryGetPreferredConnectPoint(out cp)) // look for local connect point first
                {
                    cp = ConnectPointManager.GetPreferredConnectPoint(ConnectPointManager.GetProductName());
                }

                return RemotingHelper.GetRemoteObject<IConfigurationStore>("ConfigurationStore", cp);
            }
        }

        /// <summary>
        /// Timer callback; stateInfo is not used.
        /// </summary>
        private static void checkForConfigChanges(object stateInfo)
        {
            if (_isBusy)
            {
                // do not do anything if we're still processing now
                return;
            }

            lock (_lock)
            {
                try
                {
                    _isBusy = true;

                    Configuration[] appConfigurations = null;

                    try
                    {
                        ConfigurationFilter filter = new ConfigurationFilter();
                        filter.Site = new SiteQualifier(CompanySettings.SiteCode);
                        filter.Product = Settings.ProductName;
                        filter.Application = ApplicationSettings.ApplicationName;
                        // Every key here has a _receipts entry because Add writes both, so the
                        // indexer finds a value even when it is null.
                        foreach (string configType in _processors.Keys)
                        {
                            filter.ConfigurationReceipts[configType] = _receipts[configType];
                        }

                        // Resolving the store and calling it both sit inside this try. A failure
                        // is reported below and ends the run without any acknowledgements.
                        appConfigurations = store.GetConfiguration(filter);
                    }
                    catch (Exception ex)
                    {
                        triggerError(new ApplicationException("Unable to retrieve configuration information.", ex));
                        return;
                    }

                    if (appConfigurations != null)
                    {
                        // Spin through all the configurations.
                        foreach (Configuration receivedConfig in appConfigurations)
                        {
                            // Null entries are skipped and get no acknowledgement.
                            if (receivedConfig == null)
                            {
                                continue;
                            }
                            ConfigurationAcknowledgement acknowledgement = null;
                            try
                            {
                                List<IConfigurationProcessor> currentProcessors;

                                // The lock covers only the lookup; the processors themselves run
                                // outside it.
                                lock (_processors)
                                {
                                    if (!_processors.ContainsKey(receivedConfig.Definition.ConfigurationType))
                                    {
                                        // Skip this configuration; configurations later in the
                                        // array are still processed and acknowledged in this run.
                                        continue;
                                    }
                                    currentProcessors = _processors[receivedConfig.Definition.ConfigurationType];
                                }

                                // A processor that throws stops the rest of the list for this
                                // configuration, leaves the old receipt in place, and leads to an
                                // unsuccessful acknowledgement.
                                foreach (IConfigurationProcessor processor in currentProcessors)
                                {
                                    processor.Process(receivedConfig);
                                }

                                // Recorded only after every processor succeeds, so the next poll's
                                // filter carries this receipt for the type.
                                _receipts[receivedConfig.Definition.ConfigurationType] = receivedConfig.CreateReceipt();

                                // Produces "Name : UID : UpdatedUTC"; a null UID or time formats
                                // as empty text.
                                string details = string.Format("{0} : {1} : {2}",
                                                               receivedConfig.Definition.Name,
                                                               receivedConfig.ConfigurationUID,
                                                               receivedConfig.UpdatedUTC);

                                triggerConfigurationEvent(string.Format("'{0}' configuration processed successfully.", receivedConfig.Definition.ConfigurationType), details);

                                // A missing UpdatedUTC falls back to its default value here and in
                                // the catch below.
                                acknowledgement = new SuccessfulConfigurationAcknowledgement(receivedConfig.ConfigurationUID.GetValueOrDefault(), receivedConfig.UpdatedUTC.GetValueOrDefault());
                            }
                            catch (Exception ex)
                            {
                                triggerError(new ApplicationException(
                                    string.Format("Unable to apply retrieved '{0}' configuration.",
                                                  receivedConfig.Definition.ConfigurationType), ex));
                                acknowledgement = new UnsuccessfulConfigurationAcknowledgement(receivedConfig.ConfigurationUID.GetValueOrDefault(), receivedConfig.UpdatedUTC.GetValueOrDefault(), ex);
                            }

                            // Exactly one acknowledgement goes out for each non-null configuration
                            // that reached the try block. They are sent one at a time, and each
                            // send resolves the store again.
                            sendAcknowledgement(acknowledgement);
                        }
                    }
                }
                finally
                {
                    _isBusy = false;
                }

            }
        }

        /// <summary>
        /// Send failures are reported but never thrown, so one failed acknowledgement does not stop
        /// the acknowledgements that follow it.
        /// </summary>
        private static void sendAcknowledgement(ConfigurationAcknowledgement acknowledgement)
        {
            if (acknowledgement == null)
            {
                // ignore whoever attempts to send a null acknowledgement
                return;
            }

            try
            {
                store.AcknowledgeConfiguration(acknowledgement);
            }
            catch (Exception ex)
            {
                triggerError(
                    new ApplicationException("The ConfigurationManager was unable to send an acknowledgment to the configuration store.", ex));
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Handlers receive a null sender because the manager is static.
        /// </summary>
        private static void triggerError(Exception ex)
        {
            try
            {
                if (ConfigurationError != null)
                {
                    ConfigurationError.Invoke(null, new ConfigurationErrorArgs(ex));
                }
            }
            catch (Exception secondaryError)
            {
                // Do not allow exceptions to propagate from this routine. Callers
                // should not be burdened with handling exceptions during error
                // reporting.

                string errorReportingFailed = Strings.ErrorReportingConfigurationError;
                Trace.WriteLine(string.Format("{0} {1}", errorReportingFailed, secondaryError.Message));
            }
        }

        private static void triggerConfigurationEvent(string msg)
        {
            triggerConfigurationEvent(msg, null);
        }
        /// <summary>
        /// Unlike triggerError, this does not catch exceptions thrown by handlers; they propagate
        /// to the caller, which in Start turns them into an ApplicationException.
        /// </summary>
        private static void triggerConfigurationEvent(string msg, string details)
        {
            if (ConfigurationEvent != null)
            {
                ConfigurationEvent.Invoke(null, new ConfigurationEventArgs(msg, details));
            }
        }
        #endregion
    }
}
