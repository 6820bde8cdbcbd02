/*
 * Acts as a central registry that answers diagnostic queries by handing them to registered
 * providers, stores and self tests. Ad hoc value providers live in a locked dictionary keyed by
 * their info's FullName. Operation and job queries pass through store collections that, from
 * construction onward, already include built-in isolated stores holding individually registered
 * operation and job sources. Self tests are gathered from every registered test collection, one of
 * which is internal and receives tests registered singly. A static Current instance serves callers
 * that pass no host, and a change in tracing state raises TraceOptionChanged.
 */
using Meltavex.Diagnostics.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Meltavex.Diagnostics
{
    public class DiagnosticsHost : IDiagnosticsHost
    {
        /// <summary>
        /// Shared default host; FeatureMetricHelper falls back to it when no host is given.
        /// </summary>
        public static IDiagnosticsHost Current = new DiagnosticsHost();

        /// <summary>
        /// Guards every read and write of _dataSources, which is a plain Dictionary.
        /// </summary>
        private readonly object _dataSourcesLocker = new object();
        private readonly Dictionary<string, IAdHocDataProvider> _dataSources = new Dictionary<string, IAdHocDataProvider>();
        private readonly IsolatedOperationStore _operationSourceStore = new IsolatedOperationStore();
        private readonly OperationStoreCollection _operationStoreCollection = new OperationStoreCollection();
        private readonly IsolatedJobSourceStore _jobSourceStore = new IsolatedJobSourceStore();
        private readonly JobStoreCollection _jobStoreCollection = new JobStoreCollection();
        private readonly SelfTestCollection _selfTestCollection = new SelfTestCollection();
        private readonly ConcurrentBag<ISelfTestCollection> _selfTestCollections = new ConcurrentBag<ISelfTestCollection>();

        private static ApplicationIdentification _ApplicationIdentification;
        /// <summary>
        /// Static, so shared by all hosts. The setter stores the value and then stamps it with the
        /// version of the assembly this code runs in, overwriting any DiagnosticsVersion the caller
        /// set.
        /// </summary>
        public static ApplicationIdentification ApplicationIdentification
        {
            get { return _ApplicationIdentification; }
            set
            {
                _ApplicationIdentification = value;

                var version = Assembly.GetExecutingAssembly().GetName().Version;
                _ApplicationIdentification.DiagnosticsVersion = version;
            }
        }

        public event EventHandler<EventArgs> TraceOptionChanged;

        /// <summary>
        /// Adding the built-in stores here means queries through the collections also cover sources
        /// and tests registered one at a time, with no separate lookup path.
        /// </summary>
        public DiagnosticsHost()
        {
            _selfTestCollections.Add(_selfTestCollection);
            _operationStoreCollection.Add(_operationSourceStore);
            _jobStoreCollection.Add(_jobSourceStore);
        }

        ApplicationIdentification IDiagnostics.GetIdentification()
        {
            return ApplicationIdentification;
        }

        private bool _tracing;

        public bool GetTracing()
        {
            return _tracing;
        }

        public void SetTracing(bool value)
        {
            // Only a real change updates the flag and raises TraceOptionChanged; setting the same
            // value twice fires nothing.
            if (value == _tracing) return;

            _tracing = value;

            TraceOptionChanged?.Invoke(this, new EventArgs());
        }

        string IDiagnostics.GetUserName()
        {
            return Environment.UserName;
        }

        void IDiagnostics.RunSelfTests()
        {
            // Tests run one after another on the caller's thread; an exception from any test
            // propagates out, and the tests after it do not run.
            foreach (var testCollection in _selfTestCollections)
            {
                foreach (var test in testCollection.Tests)
                {
                    test.RunTest();
                }
            }
        }

        void IDiagnostics.TestConnection()
        {
            TestConnection();
        }

        bool IDiagnostics.Tracing { get => GetTracing(); set => SetTracing(value); }

        AdHocStateInfo[] IAdHocStateStore.GetAdHocProperties(AdHocStateFilter filter)
        {
            return GetProviders(filter).Select(p => p.Info).ToArray();
        }

        AdHocState IAdHocStateStore.GetAdHocState(AdHocStateInfo info)
        {
            // Lookup uses only the FullName of the passed info. Returns null when nothing is
            // registered under that name; a provider that throws yields an AdHocState carrying the
            // exception instead. The value is read while the lock is held, so a slow provider
            // blocks registration and other lookups until it returns.
            var key = info.FullName;
            lock (_dataSourcesLocker)
            {
                if (_dataSources.ContainsKey(key))
                {
                    try
                    {
                        var value = _dataSources[key]?.GetValue();
                        return new AdHocState(key, value);
                    }
                    catch (Exception e)
                    {
                        return new AdHocState(key, e);
                    }
                }
            }

            return null;
        }

        AdHocState[] IAdHocStateStore.GetAdHocStates(AdHocStateFilter filter)
        {
            var providers = GetProviders(filter);

            // ConcurrentBag collects results from parallel threads, so the returned order does not
            // follow provider order.
            var values = new ConcurrentBag<AdHocState>();

            // Each provider is read independently, so one provider's exception becomes its own
            // error state and does not stop the others.
            Parallel.ForEach(providers, container =>
            {
                try
                {
                    var value = container.GetValue();

                    values.Add(new AdHocState(container.Info.FullName, value));
                }
                catch (Exception e)
                {
                    values.Add(new AdHocState(container.Info.FullName, e));
                }
            });

            return values.ToArray();
        }

        string[] IJobStateStore.GetJobNames()
        {
            return ((IJobStateStore)_jobStoreCollection).GetJobNames();
        }

        JobState IJobStateStore.GetJobState(string jobName)
        {
            return ((IJobStateStore)_jobStoreCollection).GetJobState(jobName);
        }

        JobState[] IJobStateStore.GetJobStates(string[] jobNames)
        {
            return ((IJobStateStore)_jobStoreCollection).GetJobStates(jobNames);
        }

        JobState[] IJobStateStore.GetAllJobStates() => ((IJobStateStore)_jobStoreCollection).GetAllJobStates();

        OperationDetail IOperationStateStore.GetOperationDetail(OperationQualifier qualifier)
        {
            return ((IOperationStateStore)_operationStoreCollection).GetOperationDetail(qualifier);
        }

        OperationDetail[] IOperationStateStore.GetOperationDetails(OperationFilter filter)
        {
            return ((IOperationStateStore)_operationStoreCollection).GetOperationDetails(filter);
        }

        OperationQualifier[] IOperationStateStore.GetOperationQualifiers(OperationFilter filter)
        {
            return ((IOperationStateStore)_operationStoreCollection).GetOperationQualifiers(filter);
        }

        string[] IOperationStateStore.GetCategories(bool includeJobs)
        {
            IOperationStateStore storeCollection = _operationStoreCollection;

            var categories = new List<string>();

            categories.AddRange(storeCollection.GetCategories(includeJobs));

            if (includeJobs)
            {
                throw new NotImplementedException("Including job information with operations hasn't yet been implemented.");
            }

            return categories.ToArray();
        }

        string[] IOperationStateStore.GetSubCategories(string category)
        {
            return ((IOperationStateStore)_operationStoreCollection).GetSubCategories(category);
        }

        /// <summary>
        /// A provider whose FullName matches one already registered replaces it rather than being
        /// rejected.
        /// </summary>
        void IDiagnosticsHost.Register(params IAdHocDataProvider[] sources)
        {
            lock (_dataSourcesLocker)
            {
                foreach (var source in sources)
                {
                    var key = source.Info.FullName;
                    _dataSources[key] = source;
                }
            }
        }

        void IDiagnosticsHost.UnRegister(params IAdHocDataProvider[] sources)
        {
            lock (_dataSourcesLocker)
            {
                foreach (var source in sources)
                {
                    var key = source.Info.FullName;
                    // Removes the entry only if this same instance is still registered, so
                    // unregistering a provider that has since been replaced leaves its replacement
                    // in place.
                    if (_dataSources.ContainsKey(key) && _dataSources[key] == source)
                    {
                        _dataSources.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Whole stores join the collection directly. Single operation sources go into the built-in
        /// isolated store that the collection already holds.
        /// </summary>
        void IDiagnosticsHost.Register(IOperationStateStoreEx store)
        {
            _operationStoreCollection.Add(store);
        }

        void IDiagnosticsHost.UnRegister(IOperationStateStoreEx store)
        {
            _operationStoreCollection.Remove(store);
        }

        void IDiagnosticsHost.Register(IOperationStateSource source)
        {
            _operationSourceStore.Add(source);
        }

        void IDiagnosticsHost.UnRegister(IOperationStateSource source)
        {
            _operationSourceStore.Remove(source);
        }

        void IDiagnosticsHost.Register(IJobStateSource source)
        {
            _jobSourceStore.Add(source);
        }

        void IDiagnosticsHost.UnRegister(IJobStateSource source)
        {
            _jobSourceStore.Remove(source);
        }

        void IDiagnosticsHost.Register(IJobStateStore store)
        {
            _jobStoreCollection.Add(store);
        }

        void IDiagnosticsHost.UnRegister(IJobStateStore store)
        {
            _jobStoreCollection.Remove(store);
        }

        /// <summary>
        /// Collections are appended to a ConcurrentBag and have no unregister path; single tests go
        /// to the internal collection created at construction.
        /// </summary>
        void IDiagnosticsHost.Register(ISelfTestCollection testCollection)
        {
            _selfTestCollections.Add(testCollection);
        }

        void IDiagnosticsHost.Register(ISelfTest test)
        {
            _selfTestCollection.Add(test);
        }

        private void TestConnection()
        {
        }

        /// <summary>
        /// Copies the providers under the lock, so filtering and value reads work on a snapshot
        /// outside the lock.
        /// </summary>
        private IAdHocDataProvider[] GetAllProviders()
        {
            IAdHocDataProvider[] sources;
            lock (_dataSourcesLocker)
            {
                sources = _dataSources.Values.ToArray();
            }

            return sources;
        }

        /// <summary>
        /// Each filter part applies only when set. Name must match exactly, ignoring case;
        /// PathFilter must be a prefix of Path under the default case-sensitive StartsWith; MaxCost
        /// keeps providers whose Cost is at or below it. With all three empty, every provider is
        /// returned.
        /// </summary>
        private IAdHocDataProvider[] GetProviders(AdHocStateFilter filter)
        {
            var providers = GetAllProviders().AsQueryable();

            if (!string.IsNullOrWhiteSpace(filter.Name))
            {
                providers = providers.Where(p => p.Info.Name.Equals(filter.Name, StringComparison.InvariantCultureIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(filter.PathFilter))
            {
                providers = providers.Where(p => p.Info.Path.StartsWith(filter.PathFilter));
            }

            if (filter.MaxCost.HasValue)
            {
                providers = providers.Where(p => p.Info.Cost <= filter.MaxCost.Value);
            }

            return providers.ToArray();
        }
    }

    internal static class Extensions
    {
        /// <summary>
        /// Treats null, empty and whitespace-only text alike as no value; the operation store uses
        /// it to decide whether a filter part applies.
        /// </summary>
        public static bool HasValue(this string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }
    }
}
