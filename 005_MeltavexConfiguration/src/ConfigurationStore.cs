/*
 * Serves configurations to callers from a local database cache and keeps that cache in step with
 * an upstream configuration store reached over remoting. Callers ask for configuration types per
 * product and application. ConfigurationRequestManager records each such request, answers it from
 * the local database, and remembers when each application and type was last asked for. Two
 * background threads started by the manager's static constructor refresh only what was asked for
 * within the last two minutes: one compares local and upstream identifiers and pulls newer
 * configurations plus receipts, and the other pulls definitions changed since a stored watermark.
 * When no upstream store can be reached, saves and acknowledgements are written to the local
 * database instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Meltavex.Configuration.Data.Local;
using Meltavex.Instrumentation;

namespace Meltavex.Configuration
{
    using Meltavex.Common.Configuration;

    /// <summary>
    /// Implements both store interfaces explicitly, so its members are reachable only through
    /// IConfigurationStore or IConfigurationStore2; deriving from MarshalByRefObject lets an
    /// instance be used across remoting boundaries by reference.
    /// </summary>
    public class ConfigurationStore : MarshalByRefObject, IConfigurationStore, IConfigurationStore2
    {
        /// <summary>
        /// Static coordinator that tracks which product and application pairs requested which
        /// types, and that owns the two sync threads; its static constructor runs on first access
        /// to any of its members, so the threads start with the first request that reaches it.
        /// </summary>
        static class ConfigurationRequestManager
        {
            /// <summary>
            /// Pairs an identifier reported by the upstream store with the product and application
            /// it was reported for, so UpdateLocalStore can write the receipts after all fetching
            /// is done.
            /// </summary>
            private class  ScopedIdentifier
            {
                public readonly string Product;
                public readonly string Application;
                public readonly ConfigurationIdentifier ID;

                public ScopedIdentifier(string product, string application, ConfigurationIdentifier identifier)
                {
                    Product = product;
                    Application = application;
                    ID = identifier;
                }
            }

            /// <summary>
            /// One instance per scope key in _Applications; it holds the time of its last request
            /// and, for each configuration type, a RequestedConfiguration with its own last-request
            /// time.
            /// </summary>
            private class RequestingApplication
            {
                /// <summary>
                /// Shared window for both activity checks: something requested 90 seconds ago is
                /// active, while something requested 150 seconds ago is not.
                /// </summary>
                internal static TimeSpan ConfigTimeOut = TimeSpan.FromMinutes(2);
                public readonly string ProductName;
                public readonly string Application;
                /// <summary>
                /// Set at construction, so a newly created application counts as active even before
                /// its first GetConfiguration completes.
                /// </summary>
                private DateTime _lastRequest = DateTime.Now;

                public RequestingApplication(string productName, string application)
                {
                    ProductName = productName;
                    Application = application;
                }

                /// <summary>
                /// True while the last request is within ConfigTimeOut of now; UpdateLocalStore
                /// skips inactive applications, so their cached configurations stop being
                /// refreshed.
                /// </summary>
                public bool IsActive
                {
                    get
                    {
                        return DateTime.Now.Subtract(ConfigTimeOut) < _lastRequest;
                    }
                }

                /// <summary>
                /// Tracks one configuration type for its application; creating it writes a
                /// retrieval record, and each read refreshes its activity time.
                /// </summary>
                private class RequestedConfiguration
                {
                    private DateTime _lastRequest;
                    public readonly string ProductName;
                    public readonly string Application;
                    public readonly string ConfigurationType;

                    public RequestedConfiguration(string productName, string application, string configurationType)
                    {
                        _lastRequest = DateTime.Now;
                        ProductName = productName;
                        Application = application;
                        ConfigurationType = configurationType;

                        // An empty product or application skips the retrieval record, but the
                        // object is still created and cached by GetOrCreate.
                        if(string.IsNullOrEmpty(productName)||string.IsNullOrEmpty(application))
                            return;
                        Logging.Default.Verbose("Updating local retrieval information.");
                        try
                        {
	                        // This runs under the configurations lock held by GetOrCreate, so
	                        // other callers of this application's GetOrCreate or GetActiveTypes
	                        // wait for the database write. The record goes through the
	                        // ConfigurationRetrieval procedures, the same family that
	                        // GetConfigurationTypes and GetApplications read.
	                        using (LocalConfigurationContext ctx = new LocalConfigurationContext())
	                        {
		                        var r = ctx.ConfigurationRetrievalUpdateLocalRetrievalAsync(configurationType, application, productName).GetAwaiter().GetResult();
	                        }
                        }
                        catch(Exception err)
                        {
                            // A failure is logged with the type, application and product attached
                            // and then dropped, so the request itself still succeeds.
                            err.Data.Add("ConfigurationType", configurationType);
                            err.Data.Add("Application", application);
                            err.Data.Add("Product", productName);
                            Logging.Default.Error("Error updating local configuration retrieval data.", err);
                        }
                    }

                    public bool IsActive
                    {
                        get
                        {
                            return DateTime.Now.Subtract(ConfigTimeOut) < _lastRequest;
                        }
                    }

                    /// <summary>
                    /// Refreshes the activity time before the read, then returns the single
                    /// matching local row converted, or null when the local database holds none for
                    /// this type, product, application and SystemID; more than one matching row
                    /// makes SingleOrDefault throw.
                    /// </summary>
                    public Configuration GetConfiguration()
                    {
                        _lastRequest = DateTime.Now;
                        return GetConfigurationFromDataBase(ConfigurationType, ProductName, Application, true);
                    }
                }

                /// <summary>
                /// Keyed by configuration type and guarded by locking the dictionary itself;
                /// entries are only added and never removed, so types that go quiet remain here and
                /// are filtered out by IsActive.
                /// </summary>
                private Dictionary<string, RequestedConfiguration> configurations = new Dictionary<string, RequestedConfiguration>();

                /// <summary>
                /// The result is positional: element i belongs to configurationTypes[i] and is null
                /// where no local copy exists yet. Duplicate types yield duplicate entries.
                /// </summary>
                public Configuration[] GetConfiguration(string[] configurationTypes)
                {
                    _lastRequest = DateTime.Now;

                    List<Configuration> retVal = new List<Configuration>();
                    foreach(var type in configurationTypes)
                    {
                        var config = GetOrCreate(type);
                        retVal.Add(config.GetConfiguration());
                    }
                    return retVal.ToArray();
                }

                /// <summary>
                /// Snapshot of the types requested within ConfigTimeOut, taken under the lock so
                /// UpdateLocalStore can query the upstream store without holding it.
                /// </summary>
                public string[] GetActiveTypes()
                {
                    var active = new List<string>();
                    lock (configurations)
                    {
                        foreach (var key in configurations.Keys)
                        {
                            if (configurations[key].IsActive)
                            {
                                active.Add(key);
                            }
                        }
                    }
                    return active.ToArray();
                }

                /// <summary>
                /// Create-if-missing under a single lock, so two concurrent first requests for a
                /// type produce one RequestedConfiguration and one retrieval record.
                /// </summary>
                private RequestedConfiguration GetOrCreate(string type)
                {
                    RequestedConfiguration retVal;
                    lock (configurations)
                    {
                        if (!configurations.ContainsKey(type))
                        {
                            configurations[type] = new RequestedConfiguration(ProductName, Application, type);
                        }
                        retVal = configurations[type];
                    }
                    return retVal;
                }
            }

            static readonly Thread _RemoteStoreSyncThread;
            static readonly Thread _RemoteStoreDefinitionSyncThread;
            /// <summary>
            /// Starts signaled so the definition thread does a pass at once.
            /// SaveConfigurationToLocalStore also sets it when a configuration fails to save for
            /// lack of its definition, which cuts the 15 minute wait short; AutoResetEvent clears
            /// itself after releasing one wait.
            /// </summary>
            static readonly AutoResetEvent _getDefinitionsEvent = new AutoResetEvent(initialState: true);

            /// <summary>
            /// Serializes UpdateLocalStore between the ConfigurationSync thread and the immediate
            /// refresh done by SaveConfiguration.
            /// </summary>
            static object _UpdateLocalStoreLocker = new object();
            /// <summary>
            /// Keyed by GetScope(product, application) and locked on itself when entries are added.
            /// </summary>
            static Dictionary<string, RequestingApplication> _Applications;
            /// <summary>
            /// The dictionary is created before the threads start, since the sync thread enumerates
            /// it. Both threads are background threads, so they do not keep the process alive.
            /// </summary>
            static ConfigurationRequestManager()
            {
                _Applications = new Dictionary<string, RequestingApplication>();

                _RemoteStoreSyncThread = new Thread(new ThreadStart(KeepActiveConfigurationsUpToDate))
                {
                    Name = "ConfigurationSync",
                    IsBackground = true,
                };
                _RemoteStoreSyncThread.Start();

                _RemoteStoreDefinitionSyncThread = new Thread(new ThreadStart(KeepDefinitionsUpToDate))
                {
                    Name = "DefinitionSync",
                    IsBackground = true,
                };
                _RemoteStoreDefinitionSyncThread.Start();
            }

            /// <summary>
            /// Endless loop on the ConfigurationSync thread: one UpdateLocalStore pass, then
            /// Thread.Sleep for wait, which is one minute.
            /// </summary>
            static void KeepActiveConfigurationsUpToDate()
            {
                var wait = TimeSpan.FromMinutes(1);
                while (true)
                {
                    long start = DateTime.Now.Ticks;
                    UpdateLocalStore();
                    TimeSpan elapse = TimeSpan.FromTicks(DateTime.Now.Ticks - start);

                    if (elapse < wait)
                    {
                        wait.Subtract(elapse);
                    }
                    else
                    {
                        TimeSpan.FromSeconds(0);
                    }

                    Thread.Sleep(wait);
                }
            }

            /// <summary>
            /// Endless loop on the DefinitionSync thread: it wakes when _getDefinitionsEvent is set
            /// or after 15 minutes, asks the upstream store for definitions updated since the
            /// stored watermark, saves them and advances the watermark. Any exception ends the pass
            /// silently and the loop waits again.
            /// </summary>
            static void KeepDefinitionsUpToDate()
            {
                while (true)
                {
                    _getDefinitionsEvent.WaitOne(TimeSpan.FromMinutes(15), false);

                    try
                    {
                        // The watermark is read from the local database; last keeps the starting
                        // value so the watermark is rewritten only when it moved.
                        var sinceUTC = LastDefinitionUpdate;
                        var last = sinceUTC;
                        using (new Activity("Updating configuration definitions from remote store."))
                        {
                            // Null means no upstream store could be reached, and the pass is
                            // skipped until the next wake.
                            var s = ConnectToRemoteStore();
                            if (s != null)
                            {
                                var filter = new ConfigurationDefinitionFilter();
                                filter.UpdateSinceUTC = sinceUTC;

                                Logging.Default.Verbose("Getting configuration definitions from remote store.");
                                var defs = s.GetConfigurationDefinitions(filter);
                                Logging.Default.Verbose($"{defs.Length} configuration definitions retrieved from remote store.");

                                // Advances sinceUTC to the newest UpdatedUTC among the returned
                                // definitions; for example, a watermark of 10:00 with definitions
                                // updated at 10:05 and 10:20 gives 10:20.
                                foreach (var definition in defs)
                                {
                                    if (definition.UpdatedUTC > sinceUTC)
                                        sinceUTC = definition.UpdatedUTC;
                                }

                                // With nothing returned the watermark stays as it is; continue
                                // still disposes the Activity before the next wait.
                                if (defs.Length == 0)
                                    continue;

                                // Definitions are saved before the watermark moves, so a failed
                                // save leaves the watermark in place and the same definitions are
                                // requested again next time.
                                SaveDefinitions(defs);
                                if (last != sinceUTC) LastDefinitionUpdate = sinceUTC;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// Create-if-missing under the _Applications lock, keyed by GetScope.
            /// </summary>
            static RequestingApplication GetOrCreateRequestingApplication(string productName, string application)
            {
                var scope = GetScope(productName, application);
                RequestingApplication app = null;
                lock (_Applications)
                {
                    if (!_Applications.ContainsKey(scope))
                    {
                        _Applications[scope] = new RequestingApplication(productName, application);
                    }
                    app = _Applications[scope];
                }

                return app;
            }

            /// <summary>
            /// Returns the one matching local configuration converted through
            /// ConvertConfigurationInfo, or null when none matches; SingleOrDefault throws if the
            /// query yields more than one row.
            /// </summary>
            static Configuration GetConfigurationFromDataBase(string configurationType, string product, string application, bool useQuickMethod)
            {
	            using (var ctx = new LocalConfigurationContext())
	            {
		            var data = ctx.ConfigurationSelectDistinctAsync(configurationType, application, product, SystemID).GetAwaiter().GetResult();
		            var configurations = data.Select(ConvertConfigurationInfo);
		            var retval = configurations.SingleOrDefault();

		            return retval;
                }
            }

            /// <summary>
            /// Records that the scope has received this configuration UID at this UpdatedUTC; the
            /// scope string, not the bare application, is passed as the application argument.
            /// </summary>
            internal static void SaveReceipt(ConfigurationIdentifier receipt, string product, string application)
            {
                var scopedApp = GetScope(product, application);
                using (var ctx = new LocalConfigurationContext())
                {
                    var result = ctx.ConfigurationReceiptsUpdateLocalReceiptAsync(receipt.ConfigurationType, scopedApp, receipt.ConfigurationUID, receipt.UpdatedUTC).GetAwaiter().GetResult();
                }
            }

            /// <summary>
            /// Writes one configuration fetched from the upstream store into the local database
            /// with the edited flag false, keeping its upstream UID, times and parameter data.
            /// </summary>
            static void SaveConfigurationToLocalStore(Configuration configuration)
            {
                // A UID is required because UpdateLocalStore and GetLocalConfiguration find and
                // compare cached rows by ConfigurationUID.
                if (!configuration.ConfigurationUID.HasValue)
                {
                    throw new NotSupportedException("Configurations being saved for caching need to have a ConfigurationUID.");
                }

                Logging.Default.Verbose("Saving configuration to local store.");
                try
                {
                    using (var ctx = new LocalConfigurationContext())
                    {
                        var result = ctx.ConfigurationInsertOrUpdateAsync(
                                configuration.ConfigurationUID,
                                configuration.Definition.Name,
                                configuration.Definition.ConfigurationType,
                                configuration.Application,
                                configuration.Product,
                                configuration.SystemID,
                                configuration.GetParameterData(),
                                false,
                                configuration.ExpirationUTC,
                                configuration.UpdatedUTC).GetAwaiter().GetResult();
                    }
                }
                catch(Exception err)
                {
                    Logging.Default.Verbose("An error occurred saving a configuration to the local store.", err);
                    // A save failure with no local definition for this type and name is treated as
                    // a missing definition: the definition thread is woken and the error is
                    // dropped, so a later sync pass can store the configuration once the
                    // definition exists. Any other failure is rethrown to UpdateLocalStore, which
                    // logs it at low severity and goes on with the next configuration.
                    if(GetConfigurationDefinitions(new ConfigurationDefinitionFilter { ConfigurationType = configuration.Definition.ConfigurationType, DefinitionName = configuration.Definition.Name }).Length < 1)
                    {
                        _getDefinitionsEvent.Set();
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            /// <summary>
            /// Entry point for both store interfaces; it registers or refreshes the product,
            /// application and each type as requested, then reads them from the local database.
            /// </summary>
            public static Configuration[] GetConfiguration(string productName, string application, string[] configurationTypes)
            {
                return GetOrCreateRequestingApplication(productName, application).GetConfiguration(configurationTypes);
            }

            /// <summary>
            /// One sync pass. For each active application it compares the upstream identifiers of
            /// its active types with the local copies, collects the UIDs to refresh in changed,
            /// fetches those from upstream in one call, saves them locally and finally writes a
            /// receipt for every upstream identifier seen. It returns at once when no upstream
            /// store is reachable.
            /// </summary>
            public static void UpdateLocalStore()
            {
                lock (_UpdateLocalStoreLocker)
                {
                    var remote = ConnectToRemoteStore2();
                    if (remote == null)
                        return;

                    try
                    {
                        // Maps a UID to the newest upstream identifier, or to null for a local UID
                        // that the upstream store no longer reports for that type; null entries
                        // are fetched as well.
                        var changed = new Dictionary<Guid, ConfigurationIdentifier>();
                        var receipts = new List<ScopedIdentifier>();

                        // Enumerated without the _Applications lock; an application added
                        // concurrently makes the enumeration throw InvalidOperationException,
                        // which ends the pass in the handler below.
                        foreach (var app in _Applications.Values)
                        {
                            if (!app.IsActive)
                                continue;

                            var activeTypes = app.GetActiveTypes();
                            var remoteIds = remote.GetConfigurationIdentifiers(new Common.Configuration.SiteQualifier(SystemID), app.ProductName, app.Application, activeTypes);
                            var localIds = new Dictionary<string, ConfigurationIdentifier>();

                            // Builds the local side per type; a type with no local copy gets an
                            // identifier whose UID and UpdatedUTC are null, so any upstream UID
                            // counts as different.
                            foreach (var type in activeTypes)
                            {
                                var local = GetConfigurationFromDataBase(type, app.ProductName, app.Application, false);
                                localIds[type] = new ConfigurationIdentifier(type, local?.UpdatedUTC, local?.ConfigurationUID);
                            }

                            foreach (var remoteId in remoteIds)
                            {
                                receipts.Add(new ScopedIdentifier(app.ProductName, app.Application, remoteId));
                                // Each upstream identifier is looked up by its type among the
                                // requested active types; a type outside them throws
                                // KeyNotFoundException, which the general handler logs as an error
                                // for the whole pass.
                                var localId = localIds[remoteId.ConfigurationType];

                                // Different UIDs mean the upstream store now serves another
                                // configuration for this type. For example, local X against
                                // upstream Y gives changed[X] = null and changed[Y] = Y's
                                // identifier; the ContainsKey check keeps a null from overwriting
                                // X when X was already recorded as another application's upstream
                                // identifier.
                                if (localId.ConfigurationUID != remoteId.ConfigurationUID)
                                {
                                    if (localId.ConfigurationUID.HasValue && !changed.ContainsKey(localId.ConfigurationUID.Value))
                                    {
                                        changed[localId.ConfigurationUID.Value] = null;
                                    }
                                    if (remoteId.ConfigurationUID.HasValue)
                                    {
                                        changed[remoteId.ConfigurationUID.Value] = remoteId;
                                    }
                                }
                                else if (localId.UpdatedUTC < remoteId.UpdatedUTC && remoteId.ConfigurationUID.HasValue)
                                {
                                    // Same UID but a newer upstream UpdatedUTC, such as local
                                    // 09:00 against upstream 09:30, also queues the UID; if either
                                    // time is null the comparison is false and nothing is queued
                                    // here.
                                    changed[remoteId.ConfigurationUID.Value] = remoteId;
                                }
                            }
                        }

                        var toFetch = new List<Guid>();
                        // A queued UID is skipped only when it has an upstream identifier and a
                        // local copy that is not older, for example both at 09:30, which catches
                        // UIDs already refreshed through another application. Null entries and
                        // UIDs with no local copy always go to toFetch.
                        foreach (var uid in changed.Keys)
                        {
                            Configuration local = null;
                            if (changed[uid] != null)
                            {
                                local = GetLocalConfiguration(uid);
                            }

                            if (changed[uid] != null && local != null && !(local.UpdatedUTC < changed[uid].UpdatedUTC.Value))
                                continue;

                            toFetch.Add(uid);
                        }

                        if (toFetch.Count > 0)
                        {
                            // One upstream call covers all queued UIDs; each result is saved on
                            // its own, so one failed save does not stop the rest.
                            foreach (var config in remote.GetConfiguration(toFetch.ToArray()))
                            {
                                try
                                {
                                    SaveConfigurationToLocalStore(config);
                                }
                                catch (Exception err)
                                {
                                    Logging.Default.Error("There was an error saving a configuration to the cache", ErrorSeverity.Low, err);
                                }
                            }
                        }

                        // Receipts are written after the fetches, including for identifiers whose
                        // configuration was unchanged or failed to save; an exception thrown
                        // earlier in the pass skips them.
                        foreach (var receipt in receipts)
                        {
                            SaveReceipt(receipt.ID, receipt.Product, receipt.Application);
                        }
                    }
                    catch (InvalidOperationException err)
                    {
                        Logging.Default.Warning("Another thread modified the collection and the iteration failed. The operation will be retried in 1 minute.", err);
                    }
                    catch (Exception err)
                    {
                        Logging.Default.Error("Error getting new configurations from the remote store.", err);
                    }
                }
            }
        }

        private const string ConfigurationTypeSeparator = "|";

        /// <summary>
        /// Cache for SystemID, filled by its first successful read.
        /// </summary>
        static Guid _SystemID = Guid.Empty;



        /// <summary>
        /// Scope key for _Applications and receipts: the product immediately followed by the
        /// application, so "Sales" and "Portal" give "SalesPortal".
        /// </summary>
        private static string GetScope(string product, string application)
        {
            return string.Format("{0}{1}", product, application);
        }

        /// <summary>
        /// Resolves the preferred connect point and a remoting proxy for the upstream
        /// "ConfigurationStore"; any failure is logged at verbose level and turned into null, which
        /// callers treat as having no upstream store.
        /// </summary>
        protected static IConfigurationStore ConnectToRemoteStore()
        {
            try
            {
                var cnnPoint = Common.Remoting.ConnectPointManager.GetPreferredConnectPoint();
                var retval = Remote.Client.RemotingHelper.GetRemoteObject<IConfigurationStore>("ConfigurationStore", cnnPoint);
                return retval;
            }
            catch (Exception err)
            {
                Logging.Default.Verbose("Unable to connect to remote configuration store at this time.", err);
            }
            return null;
        }
        /// <summary>
        /// Same lookup through the IConfigurationStore2 interface, used by UpdateLocalStore for the
        /// identifier comparison and for the fetch by UID.
        /// </summary>
        protected static IConfigurationStore2 ConnectToRemoteStore2()
        {
            try
            {
                var cnnPoint = Common.Remoting.ConnectPointManager.GetPreferredConnectPoint();
                return Remote.Client.RemotingHelper.GetRemoteObject<IConfigurationStore2>("ConfigurationStore", cnnPoint);
            }
            catch (Exception err)
            {
                Logging.Default.Verbose("Unable to connect to remote configuration store at this time.", err);
            }
            return null;
        }

        /// <summary>
        /// Watermark for the definition sync, kept in the local database. The getter does not
        /// catch, so a read failure surfaces in the handler of KeepDefinitionsUpToDate, while the
        /// setter logs its own failure and returns.
        /// </summary>
        static DateTime LastDefinitionUpdate
        {
            get
            {
                Logging.Default.Verbose("Reading Last configuration definition update.");
                using (var ctx = new LocalConfigurationContext())
                {
                    // The round trip through local time yields a value whose Kind is Utc.
                    return ctx.ConfigurationDefinitionsSelectLastUpdateAsync().GetAwaiter().GetResult().ToLocalTime().ToUniversalTime();
                }
            }
            set
            {
                Logging.Default.Verbose("Setting Last configuration definition update.");
                try
                {
                    using (var ctx = new LocalConfigurationContext())
                    {
                        ctx.ConfigurationDefinitionsSetLastUpdateAsync(value).GetAwaiter().GetResult();
                    }
                }
                catch (Exception err)
                {
                    Logging.Default.Error("There was an error updating the last remote configuration definition synchronization.", err);
                }
            }
        }

        /// <summary>
        /// Lazily loads this site's ID from the "AuthenticationSystemID" setting. Single throws
        /// unless exactly one such setting exists, and Guid.Parse throws on a malformed value; in
        /// either case nothing is cached and the next access tries again.
        /// </summary>
        protected static Guid SystemID
        {
            get
            {
                if (_SystemID == Guid.Empty)
                {
                    using (var ctx = new Data.MainSettingsContext())
                    {
                        _SystemID = Guid.Parse(ctx.Settings.Where(s => s.Name == "AuthenticationSystemID").Select(s => s.Value).Single());
                    }
                }
                return _SystemID;
            }
        }

        /// <summary>
        /// Answers a client that sends receipts keyed by configuration type: every type in the
        /// filter is requested, and a configuration is left out when its UID and UpdatedUTC both
        /// equal the client's receipt for its type, so the client only receives what is new to it.
        /// A null or empty filter returns an empty array without registering anything.
        /// </summary>
        Configuration[] GetConfiguration(ConfigurationFilter filter)
        {
            if (filter == null || filter.ConfigurationReceipts == null || filter.ConfigurationReceipts.Keys.Count < 1)
                return new Configuration[0];

            var retval = new List<Configuration>();
            var dupeCheck = new List<Configuration>();

            // Copies the receipt keys into an array in the enumeration order of the receipts
            // collection.
            var types = new string[filter.ConfigurationReceipts.Keys.Count];
            {
                int x = 0;
                foreach (var ctype in filter.ConfigurationReceipts.Keys)
                {
                    types[x] = ctype;
                    x++;
                }
            }

            Logging.Default.Verbose($"Getting the following configurations: {string.Join(",", types)}");

            retval.AddRange(ConfigurationRequestManager.GetConfiguration(filter.Product, filter.Application, types));
            Logging.Default.Verbose($"{retval.Count} configurations retrieved from the configuration request manager.");
            // Types with no local copy come back as null and are kept in the result, since only
            // non-null matches are collected here. Matches go to a separate list because removing
            // from retval while enumerating it would throw.
            foreach (var config in retval)
            {
                ConfigurationReceipt receipt = null;
                if (config != null && config.Definition != null) receipt = filter.ConfigurationReceipts[config.Definition.ConfigurationType];

                if (config != null && receipt != null && config.ConfigurationUID == receipt.ConfigurationUID && config.UpdatedUTC == receipt.UpdatedUTC)
                {
                    dupeCheck.Add(config);
                }
            }
            foreach (var config in dupeCheck)
            {
                retval.Remove(config);
            }

            Logging.Default.Verbose($"Returning {retval.Count} configurations back to the caller.");
            return retval.ToArray();
        }

        /// <summary>
        /// Looks up local configurations by UID in one query, passing the UIDs as a single
        /// comma-joined string with "," as the separator; an empty array returns an empty result
        /// without touching the database.
        /// </summary>
        Configuration[] GetConfiguration(Guid[] configurationUIDs)
        {
            if (configurationUIDs.Length < 1)
                return new Configuration[0];

            var strUIDs = (from Guid uid in configurationUIDs select uid.ToString()).ToArray();
            using (var ctx = new LocalConfigurationContext())
            {
                var data = ctx.ConfigurationSelectByUIDsAsync(String.Join(",", strUIDs), ",").GetAwaiter().GetResult();
                var configurations = (from r in data.ToArray() select ConvertConfigurationInfo(r));

                return configurations.ToArray();
            }
        }

        /// <summary>
        /// Returns the distinct non-empty configuration types recorded as retrieved for this
        /// product and application.
        /// </summary>
        string[] GetConfigurationTypes(Guid? systemID, string product, string application)
        {
            using (var ctx = new LocalConfigurationContext())
            {
                 var result = ctx.ConfigurationRetrievalSelectDistinctConfigurationTypeAsync(application, product).GetAwaiter().GetResult().Where(val => !string.IsNullOrEmpty(val.ReturnValue)).Select(v => v.ReturnValue).ToArray();
	             return result;
            }
        }

        /// <summary>
        /// Returns the distinct non-empty applications recorded as retrieved for this configuration
        /// type and product.
        /// </summary>
        string[] GetApplications(Guid? systemID, string product, string configurationType)
        {
            using (var ctx = new LocalConfigurationContext())
            {
	            var result = ctx.ConfigurationRetrievalSelectDistinctApplicationAsync(configurationType, product).GetAwaiter().GetResult().Where(val => !string.IsNullOrEmpty(val.ReturnValue)).Select(v => v.ReturnValue).ToArray();
	            return result;
            }
        }

        /// <summary>
        /// Reads definitions from the local database filtered by name, type and UpdateSinceUTC,
        /// with the two middle filters passed as null, and converts each row's times to Kind Utc.
        /// </summary>
        static ConfigurationDefinition[] GetConfigurationDefinitions(ConfigurationDefinitionFilter filter)
        {
	        Logging.Default.Verbose("Getting configuration definitions from local store.");
            using (var ctx = new LocalConfigurationContext())
            {
                var qry = ctx.ConfigurationDefinitionsSelectAsync(filter.DefinitionName, filter.ConfigurationType, null, null, filter.UpdateSinceUTC).GetAwaiter().GetResult();
	            var retval = qry.Select(def => new ConfigurationDefinition(def.DefinitionName, def.ConfigurationType, def.Contents, def.Description, def.EditedBy, def.CreatedUTC.ToLocalTime().ToUniversalTime(), def.UpdatedUTC.ToLocalTime().ToUniversalTime())).ToArray();
	            Logging.Default.Verbose($"{retval.Length} configuration definitions retrieved from local store.");
                return retval;
            }
        }

        /// <summary>
        /// Non-cached saves must carry this site's SystemID. They are pushed to the remote store
        /// and then pulled back by an immediate refresh, which only reaches the local cache when
        /// the type is actively requested by its application. Without a reachable remote store this
        /// store is the top one and keeps them in its local store, marked as edited here.
        /// </summary>
        static void SaveConfiguration(Configuration configuration, bool forCaching)
        {
            // These checks apply only to non-cached saves: the SystemID must be present and must
            // equal this site's.
            if (!forCaching)
            {
                if (!configuration.SystemID.HasValue)
                {
                    throw new NotSupportedException("Saving configurations without a SiteID is only supported if the configuration is a cached copy of an existing configuration from a remote store.");
                }

                if (!configuration.SystemID.Equals(SystemID))
                {
                    throw new NotSupportedException("Saving configurations for sites other than this one is not permitted.");
                }
            }

            // A caching save never contacts the upstream store and goes straight to the local
            // branch; both Save entry points of this class pass false.
            var remote = forCaching ? null : ConfigurationStore.ConnectToRemoteStore();
            if (remote != null)
            {
                Logging.Default.Verbose("Saving configuration to remote store.");
                remote.Save(configuration);
                ConfigurationRequestManager.UpdateLocalStore();
            }
            else
            {
                // The local path needs a UID because the local cache is keyed by it, while the
                // upstream path hands the configuration over as it is.
                if (!configuration.ConfigurationUID.HasValue)
                {
                    throw new NotSupportedException("Configurations being saved for caching need to have a ConfigurationUID.");
                }

                Logging.Default.Verbose($"Updating {configuration.Definition.ConfigurationType} configuration information from a local source.");

                using (var ctx = new LocalConfigurationContext())
                {
                    var result = ctx.ConfigurationInsertOrUpdateAsync(
                        configuration.ConfigurationUID,
                        configuration.Definition.Name,
                        configuration.Definition.ConfigurationType,
                        configuration.Application,
                        configuration.Product,
                        configuration.SystemID,
                        configuration.GetParameterData(),
                        !forCaching,
                        configuration.ExpirationUTC,
                        configuration.UpdatedUTC).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Convenience overload that wraps one definition in an array.
        /// </summary>
        void SaveDefinitions(ConfigurationDefinition definition)
        {
            SaveDefinitions(new ConfigurationDefinition[] { definition });
        }

        /// <summary>
        /// Each definition is validated and saved in its own context, so an invalid one throws
        /// after those before it were already saved. Both Name and ConfigurationType must be
        /// non-empty.
        /// </summary>
        static void SaveDefinitions(ConfigurationDefinition[] definitions)
        {
            foreach (var definition in definitions)
            {
                if (string.IsNullOrEmpty(definition.Name) || string.IsNullOrEmpty(definition.ConfigurationType))
                {
                    throw new
                       System.Data.InvalidConstraintException("Definition Name and Configuration Type are required fields.");
                }

                Logging.Default.Verbose($"Updating {definition.ConfigurationType} configuration definition.");
                using (var ctx = new LocalConfigurationContext())
                {
                     var result = ctx.ConfigurationDefinitionsInsertOrUpdateAsync(
                        definition.Name,
                        definition.ConfigurationType,
                        definition.Description,
                        definition.Contents,
                        definition.EditedBy,
                        definition.UpdatedUTC,
                        definition.CreatedUTC).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Failures while acknowledging are swallowed. Without a reachable remote store this store is
        /// the top one: a successful acknowledgement is recorded here as the receipt of the
        /// acknowledging product and application.
        /// </summary>
        void AcknowledgeConfiguration(ConfigurationAcknowledgement acknowledgment)
        {
            IConfigurationStore remote = null;
            remote = ConnectToRemoteStore();
            try
            {
                if (remote != null)
                {
                    remote.AcknowledgeConfiguration(acknowledgment);
                }
                else if (acknowledgment.Success)
                {
                    // GetLocalConfiguration returns null when the UID is not in the local
                    // database; the resulting exception is swallowed, so no receipt is written. An
                    // unsuccessful acknowledgement records nothing locally.
                    var configuration = GetLocalConfiguration(acknowledgment.ConfigurationID);
                    ConfigurationRequestManager.SaveReceipt(new ConfigurationIdentifier(configuration.Definition.ConfigurationType, acknowledgment.ConfigurationUpdatedUTC, acknowledgment.ConfigurationID), acknowledgment.ProductName, acknowledgment.Application);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads one configuration by UID; it returns null when the UID is absent, and
        /// SingleOrDefault throws if the query returns more than one row.
        /// </summary>
        static Configuration GetLocalConfiguration(Guid configurationUID)
        {
            var strUIDs = new string[] { configurationUID.ToString() };
            Logging.Default.Verbose("Getting configuration by UID from database.");
            using (var ctx = new LocalConfigurationContext())
            {
                var data = ctx.ConfigurationSelectByUIDsAsync(String.Join(",", strUIDs), ",").GetAwaiter().GetResult();
                var retval = data.SingleOrDefault();
                return ConvertConfigurationInfo(retval);
            }
        }

        /// <summary>
        /// Maps a database row to a Configuration and its ConfigurationDefinition; both take their
        /// UpdatedUTC from the row's UpdatedUTC, and every time is round-tripped to Kind Utc. A
        /// null row gives null.
        /// </summary>
        private static Configuration ConvertConfigurationInfo(ConfigurationInfo info)
        {
            if (info == null)
            {
                return null;
            }

            var definition = new ConfigurationDefinition(
                info.DefinitionName,
                info.ConfigurationType,
                info.Contents,
                info.Description,
                info.EditedBy,
                info.CreatedUTC.ToLocalTime().ToUniversalTime(),
                info.UpdatedUTC.ToLocalTime().ToUniversalTime());

            var config = new Configuration(
                info.ConfigurationID,
                definition,
                info.SystemID,
                info.Product,
                info.Application,
                info.UpdatedUTC.ToLocalTime().ToUniversalTime(),
                info.ParameterData,
                info.ExpirationUTC?.ToLocalTime().ToUniversalTime());
            return config;
        }

        #region IConfigurationStore Members

        /// <summary>
        /// Forwards to SaveConfiguration as a non-cached save, so the SystemID checks apply.
        /// </summary>
        void IConfigurationStore.Save(Configuration config)
        {
            SaveConfiguration(config, false);
        }

        /// <summary>
        /// Saves one configuration at a time; a failure stops the loop and leaves the earlier ones
        /// saved.
        /// </summary>
        void IConfigurationStore.Save(Configuration[] configs)
        {
            foreach (var config in configs)
            {
                SaveConfiguration(config, false);
            }
        }

        Configuration[] IConfigurationStore.GetConfiguration(ConfigurationFilter filter)
        {
            return GetConfiguration(filter);
        }

        string[] IConfigurationStore.GetConfigurationTypes(Guid? systemID, string product, string application)
        {
            return GetConfigurationTypes(systemID, product, application);
        }

        string[] IConfigurationStore.GetApplications(Guid? systemID, string product, string configurationType)
        {
            return GetApplications(systemID, product, configurationType);
        }

        ConfigurationDefinition[] IConfigurationStore.GetConfigurationDefinitions(ConfigurationDefinitionFilter filter)
        {
            return GetConfigurationDefinitions(filter);
        }

        /// <summary>
        /// The timestamp is taken in UTC before the local read begins.
        /// </summary>
        ConfigurationDefinition[] IConfigurationStore.GetConfigurationDefinitions(ConfigurationDefinitionFilter filter, out DateTime timestamp)
        {
            timestamp = DateTime.UtcNow;
            return GetConfigurationDefinitions(filter);
        }

        void IConfigurationStore.Save(ConfigurationDefinition definition)
        {
            SaveDefinitions(definition);
        }

        void IConfigurationStore.Save(ConfigurationDefinition[] definitions)
        {
            SaveDefinitions(definitions);
        }

        void IConfigurationStore.AcknowledgeConfiguration(ConfigurationAcknowledgement acknowledgment)
        {
            AcknowledgeConfiguration(acknowledgment);
        }

        #endregion IConfigurationStore Members

        #region IConfigurationStore2 Members

        /// <summary>
        /// Reports, for each requested type in order, the UID and UpdatedUTC of the local copy, or
        /// an identifier with both null when there is none. Going through
        /// ConfigurationRequestManager registers the product, application and types as requested,
        /// so a caller that polls these identifiers keeps them active in this store's own sync
        /// loop.
        /// </summary>
        ConfigurationIdentifier[] IConfigurationStore2.GetConfigurationIdentifiers(Common.Configuration.SiteQualifier site, string product, string application, string[] configurationTypes)
        {
            var configs = ConfigurationRequestManager.GetConfiguration(product, application, configurationTypes);
            var retval = new List<ConfigurationIdentifier>();
            foreach (var type in configurationTypes)
            {
                // The flag stays true only when no returned configuration has this type, and then
                // the null identifier is added.
                var found = true;
                foreach (var config in configs)
                {
                    if (config != null && config.Definition.ConfigurationType.Equals(type))
                    {
                        found = false;
                        retval.Add(new ConfigurationIdentifier(type, config.UpdatedUTC, config.ConfigurationUID));
                        break;
                    }
                }

                if (found)
                {
                    retval.Add(new ConfigurationIdentifier(type, null, null));
                }
            }
            return retval.ToArray();
        }

        /// <summary>
        /// UID lookup that serves the fetch step of a store further down that syncs from this one.
        /// </summary>
        Configuration[] IConfigurationStore2.GetConfiguration(Guid[] configurationUIDs)
        {
            return GetConfiguration(configurationUIDs);
        }

        #endregion
    }
}
