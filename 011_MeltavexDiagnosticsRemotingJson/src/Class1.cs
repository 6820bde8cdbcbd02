/*
 * Exposes a diagnostics source over WCF contracts that carry only strings, string arrays, booleans
 * and void, with structured values passed as JSON text. On the serving side,
 * DiagnosticsToJsonHelper wraps an IDiagnostics: it deserializes JSON arguments into filter or
 * qualifier types, calls the source and serializes the result. RemoteDiagnostics is the
 * client-side mirror: it implements IDiagnostics and the store interfaces over an IDiagnosticsJson
 * proxy, serializing arguments and deserializing replies. Ad hoc states come back through the flat
 * RemoteAdHocState shape, so both ends must agree on the JSON property names of the shared types.
 */
using Newtonsoft.Json;
using Meltavex.Diagnostics.Interfaces;
using System;
using System.Linq;
using System.ServiceModel;

namespace Meltavex.Diagnostics.Remoting.Json
{
    /// <summary>
    /// Operation queries. Filters and qualifiers travel as JSON text, while category names travel
    /// as plain string arrays.
    /// </summary>
    [ServiceContract]
    public interface IOperationStatesJson
    {
        [OperationContract]
        string GetOperationQualifiers(string filterAsJson);

        [OperationContract]
        string[] GetCategories(bool includeJobs);

        [OperationContract]
        string[] GetSubCategories(string category);

        /// <summary>
        /// The argument is a JSON-encoded OperationQualifier, not a bare name; the helper
        /// deserializes it before the lookup.
        /// </summary>
        [OperationContract]
        string GetOperationDetailAsJson(string qualifier);

        [OperationContract]
        string GetOperationDetailsAsJson(string filterAsJson);

    }
    /// <summary>
    /// The two GetJobStatesAsJson overloads carry distinct Name values because WCF operation names
    /// within a contract must be unique, and overloading alone would clash.
    /// </summary>
    [ServiceContract]
    public interface IJobStatesJson
    {
        /// <summary>
        /// Returns an array of the names of the Tasks being tracked. 
        /// </summary>
        [OperationContract]
        string[] GetJobNames();

        /// <summary>
        /// Returns the json-encoded state of a single job. 
        /// </summary>
        [OperationContract]
        string GetJobStateAsJson(string jobName);

        /// <summary>
        /// Returns an array of the named Task states.
        /// </summary>
        [OperationContract(Name = "GetJobStatesAsJson1")]
        string GetJobStatesAsJson(string[] taskNames);

        /// <summary>
        /// Returns an array of the states of all the tasks being tracked. 
        /// </summary>
        [OperationContract(Name = "GetJobStatesAsJson2")]
        string GetJobStatesAsJson();
    }

    /// <summary>
    /// Ad hoc state queries. Each filter or state description comes in as JSON, and each result
    /// goes out as JSON.
    /// </summary>
    [ServiceContract]
    public interface IAdHocStateJson
    {

        /// <summary>
        /// Returns a json-encoded array of available Ad Hoc States. 
        /// </summary>
        [OperationContract]
        string GetAdHocPropertiesAsJson(string filterJson);


        /// <summary>
        /// Returns a json-encoded value of the requested Ad Hoc State. Exceptions are not be re-thrown, and should be
        /// expected to occur. Such errors are returned via the returned <see cref="AdHocState"/> structure. 
        /// </summary>
        [OperationContract]
        string GetAdHocStateAsJson(string stateInfoJson);


        /// <summary>
        /// Returns a json-encoded array of available values corresponding to the given filter criteria. 
        /// </summary>
        [OperationContract]
        string GetAdHocStatesAsJson(string filterJson);


    }

    /// <summary>
    /// The single contract a host exposes. It joins the three state contracts and adds
    /// identification, user name, self tests, a connection probe and the tracing flag.
    /// </summary>
    [ServiceContract]
    public interface IDiagnosticsJson :IOperationStatesJson, IAdHocStateJson, IJobStatesJson
    {

        /// <summary>
        /// Returns a JSON string containing the contents of the ApplicationIdentification structure.
        /// </summary>
        [OperationContract]
        string GetIdentification();

        /// <summary>
        /// Returns the user name of the worker for audit purposes.
        /// </summary>
        [OperationContract]
        string GetUserName();

        /// <summary>
        /// Returns an error string containing the contents of the exception thrown by the tests. 
        /// Returns null or an empty string if the tests run without error.
        /// </summary>
        [OperationContract]
        string RunSelfTests();

        /// <summary>
        /// An empty method that is used to test the ability to connect to the host. May be redundant, as many
        /// services will support named or automatic query messages. 
        /// </summary>
        [OperationContract]
        void TestConnection();


        /// <summary>
        /// the tracing flag for diagnostics. 
        /// </summary>
        [OperationContract]
        bool GetTracing();

        /// <summary>
        /// the tracing flag for diagnostics. 
        /// </summary>
        [OperationContract]
        void SetTracing(bool trace);
    }

    /// <summary>
    /// Server-side adapter from the typed IDiagnostics API to the string-based contract. It holds
    /// no state besides Source.
    /// </summary>
    public class DiagnosticsToJsonHelper:IDiagnosticsJson
    {
        public DiagnosticsToJsonHelper(IDiagnostics source)
        {
            // Every member forwards to this source, so its behaviour and exceptions pass straight
            // through to the caller.
            this.Source = source;
        }

        public IDiagnostics Source { get; }

        public string GetAdHocPropertiesAsJson(string filterJson)
        {
            // Default Newtonsoft settings are used. The JSON text "null" yields a null filter that
            // is handed on to the source, and malformed text throws before the source is called.
            var filter = JsonConvert.DeserializeObject<AdHocStateFilter>(filterJson);
           return JsonConvert.SerializeObject(this.Source.GetAdHocProperties(filter));
        }

        public string GetAdHocStateAsJson(string stateInfoJson)
        {
            var filter = JsonConvert.DeserializeObject<AdHocStateInfo>(stateInfoJson);
            // AdHocState is serialized as is, and the client reads it back as RemoteAdHocState.
            // Its FullName, EncodedValue, Error and ErrorDescription members must therefore
            // serialize under those names.
            return JsonConvert.SerializeObject(this.Source.GetAdHocState(filter));
        }

        public string GetAdHocStatesAsJson(string filterJson)
        {
            var filter = JsonConvert.DeserializeObject<AdHocStateFilter>(filterJson);
            return JsonConvert.SerializeObject(this.Source.GetAdHocStates(filter));
        }

        public string GetIdentification()
        {
            return JsonConvert.SerializeObject(Source.GetIdentification()); 
        }

        public string[] GetJobNames()
        {
            // Plain string arrays need no JSON step because WCF serializes them directly.
            return this.Source.GetJobNames();
        }

        public string GetJobStateAsJson(string jobName)
        {
            return JsonConvert.SerializeObject(this.Source.GetJobState(jobName));
        }

        public string GetJobStatesAsJson(string[] taskNames)
        {
            return JsonConvert.SerializeObject(this.Source.GetJobStates(taskNames));
        }

        public string GetJobStatesAsJson()
        {
            return JsonConvert.SerializeObject(this.Source.GetAllJobStates());
        }

        public bool GetTracing()
        {
            return this.Source.Tracing;
        }

        public string GetUserName()
        {
            return this.Source.GetUserName();
        }

        /// <summary>
        /// Not part of the contract. Unlike RunSelfTests, it lets exceptions from the source
        /// propagate.
        /// </summary>
        public void SelfTest()
        {
            this.Source.RunSelfTests();
        }

        public string RunSelfTests()
        {
            // Any exception is turned into its text form and returned. A null return means the
            // tests passed, which the client side checks with IsNullOrWhiteSpace.
            try
            {
                this.Source.RunSelfTests();
            }
            catch (Exception e)
            {
                return e.ToText();
            }

            return null;
        }

        public void SetTracing(bool trace)
        {
            this.Source.SetTracing(trace);
        }

        /// <summary>
        /// Deliberately empty. A call that completes shows the channel to the host works.
        /// </summary>
        public void TestConnection()
        {

        }

        public string[] GetCategories(bool includeJobs)
        {
            return this.Source.GetCategories(includeJobs);
        }

        public string[] GetSubCategories(string category)
        {
            return this.Source.GetSubCategories(category);
        }

        public string GetOperationDetailsAsJson(string filterAsJson)
        {
            // Same filter type as GetOperationQualifiers, but this returns full details rather
            // than just the qualifiers.
            var filter = JsonConvert.DeserializeObject<OperationFilter>(filterAsJson);
            var details = this.Source.GetOperationDetails(filter);
            return JsonConvert.SerializeObject(details);
        }

        public string GetOperationDetailAsJson(string qualifierAsJson)
        {
            var qualifier = JsonConvert.DeserializeObject<OperationQualifier>(qualifierAsJson);
            return JsonConvert.SerializeObject(this.Source.GetOperationDetail(qualifier));
        }

        public string GetOperationQualifiers(string filterAsJson)
        {
            var filter = JsonConvert.DeserializeObject<OperationFilter>(filterAsJson);
            return JsonConvert.SerializeObject(this.Source.GetOperationQualifiers(filter));
        }
    }

    /// <summary>
    /// Client-side receiving shape for serialized AdHocState values. Its public fields are matched
    /// by name when the JSON is deserialized.
    /// </summary>
    class RemoteAdHocState
    {
        public string EncodedValue;
        public string FullName;
        public bool Error;
        public string ErrorDescription;

        public static RemoteAdHocState FromAdHocState(AdHocState state)
        {
            // Copies the four fields one to one. The original exception object is not part of this
            // shape.
            return new RemoteAdHocState { FullName = state.FullName, EncodedValue = state.EncodedValue, Error = state.Error, 
                ErrorDescription = state.ErrorDescription};
        }

        public AdHocState ToAdHocState()
        {
            // The server's exception does not cross the wire. A new Exception with the fixed
            // message "Error" is attached instead, and the remote text survives only in
            // ErrorDescription.
            if (Error)
            {
                var ex = new Exception("Error");
                return new AdHocState(FullName, ex) {ErrorDescription = ErrorDescription};
            }

            // Without an error, the encoded text is decoded back into a DiagnosticValue for the
            // rebuilt state.
            var value = DiagnosticValue.FromEncodedValue(EncodedValue);
            return new AdHocState(FullName, value);
        }
    }
    /// <summary>
    /// Client-side IDiagnostics that turns each typed call into one remote call on the JSON
    /// contract. It keeps no local cache, so every read is a round trip.
    /// </summary>
    public class RemoteDiagnostics : IDiagnostics, IJobStateStore, IOperationStateStore, IAdHocStateStore
    {
        public RemoteDiagnostics(IDiagnosticsJson remoteSource)
        {
            this.Remote = remoteSource;
        }

        private IDiagnosticsJson Remote { get; }

        /// <summary>
        /// Explicit implementation. Each get and set of the property is a separate remote call, as
        /// are the public GetTracing and SetTracing methods.
        /// </summary>
        bool IDiagnostics.Tracing { get => this.Remote.GetTracing(); set => this.Remote.SetTracing(value); }

        public bool GetTracing()
        {
            return Remote.GetTracing();
        }

        public void SetTracing(bool value)
        {
            Remote.SetTracing(value);
        }

        ApplicationIdentification IDiagnostics.GetIdentification()
        {
            var json = Remote.GetIdentification();
            return JsonConvert.DeserializeObject<ApplicationIdentification>(json);
        }

        void IDiagnostics.RunSelfTests()
        {
            // The connection is probed first. Any exception here ends the method quietly, without
            // running the tests or throwing.
            try
            {
                Remote.TestConnection();
            }
            catch (Exception)
            {
                return;
            }

            var value = Remote.RunSelfTests();
            // A null, empty or whitespace-only reply means the remote tests passed.
            if (string.IsNullOrWhiteSpace(value))
                return;

            // The remote error text is stored in Data under the key "Detail", and the message
            // itself stays generic.
            throw new Exception("An error occurred running the diagnostic self tests.")
            { Data = { { "Detail", value } } };
        }

        public string[] GetJobNames()
        {
            return Remote.GetJobNames();
        }

        public JobState GetJobState(string taskName)
        {
            var data = Remote.GetJobStateAsJson(taskName);
            return JsonConvert.DeserializeObject<JobState>(data);
        }

        public JobState[] GetJobStates(params string[] jobNames)
        {
            // The params array goes over as is. A call with no names sends an empty array to the
            // first overload; it does not reach the all-jobs operation.
            var data = ((IJobStatesJson)Remote).GetJobStatesAsJson(jobNames);
            return JsonConvert.DeserializeObject<JobState[]>(data);
        }

        public JobState[] GetAllJobStates()
        {
            var data = ((IJobStatesJson)Remote).GetJobStatesAsJson();
            // Reaches the second overload, published as GetJobStatesAsJson2, which returns every
            // tracked job.
            return JsonConvert.DeserializeObject<JobState[]>(data);
        }

        string IDiagnostics.GetUserName()
        {
            return Remote.GetUserName();
        }

        void IDiagnostics.TestConnection()
        {
            Remote.TestConnection();
        }

        public AdHocStateInfo[] GetAdHocProperties(AdHocStateFilter filter)
        {
            var data = JsonConvert.SerializeObject(filter);
            return JsonConvert.DeserializeObject<AdHocStateInfo[]>(this.Remote.GetAdHocPropertiesAsJson(data));
        }

        public AdHocState[] GetAdHocStates(AdHocStateFilter filter)
        {
            var data = JsonConvert.SerializeObject(filter);
            // Replies are read as RemoteAdHocState and then converted, so entries with errors come
            // back as AdHocState objects holding an exception rather than throwing here.
            var states = JsonConvert.DeserializeObject<RemoteAdHocState[]>(this.Remote.GetAdHocStatesAsJson(data));
            return states.Select(s=> s.ToAdHocState()).ToArray();
        }

        public AdHocState GetAdHocState(AdHocStateInfo info)
        {
            var data = JsonConvert.SerializeObject(info);
            var state= JsonConvert.DeserializeObject<RemoteAdHocState>(this.Remote.GetAdHocStateAsJson(data));
            // A single state follows the same path, and an error reported by the server becomes
            // part of the returned state.
            return state.ToAdHocState();
        }

        public string[] GetCategories(bool includeJobs)
        {
            return this.Remote.GetCategories(includeJobs);
        }

        public string[] GetSubCategories(string category)
        {
            return this.Remote.GetSubCategories(category);
        }

        public OperationDetail[] GetOperationDetails(OperationFilter filter)
        {
            // The filter is serialized with default settings and must deserialize on the server as
            // OperationFilter.
            var json = JsonConvert.SerializeObject(filter);
            var result= this.Remote.GetOperationDetailsAsJson(json);
            return JsonConvert.DeserializeObject<OperationDetail[]>(result);
        }

        public OperationQualifier[] GetOperationQualifiers(OperationFilter filter)
        {
            var json = JsonConvert.SerializeObject(filter);
            // Despite its name, the contract method takes JSON and returns a JSON array, which is
            // decoded here into OperationQualifier values.
            var result = this.Remote.GetOperationQualifiers(json);
            return JsonConvert.DeserializeObject<OperationQualifier[]>(result);
        }

        public OperationDetail GetOperationDetail(OperationQualifier qualifier)
        {
            // The qualifier is sent as JSON, matching the server, which deserializes its argument
            // into OperationQualifier.
            var json = JsonConvert.SerializeObject(qualifier);
            var result= this.Remote.GetOperationDetailAsJson(json);

            return JsonConvert.DeserializeObject<OperationDetail>(result);
        }
    }
}
