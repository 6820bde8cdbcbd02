/*
 * Records events, audits and statistics through an IInstrumentationManager, whose EventStore,
 * AuditStore and StatisticStore receive the built records; when a store is null, the call records
 * nothing. The Verbose, Notify, Error and Warning overloads all lead to the virtual LogEvent. It
 * fills an Event with the severity, the priority, a code derived from the message, the scrubbed
 * details, the serialized Context, the token's user and system, and the trace correlation activity
 * and logical operation stack. Exceptions raised while building or storing are caught and written
 * with Trace.WriteLine instead of reaching the caller. A nested Context dictionary turns
 * name/value pairs into "key=value; " text, and static helpers flatten exception chains into
 * messages and call stacks. Defining TRACE here keeps those Trace.WriteLine calls compiled
 * whatever the build settings.
 */
#define TRACE

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Win32;
using Meltavex.Security;

namespace Meltavex.Instrumentation
    {
    public class Logging : IDisposable, ILogging
        {
        /// <summary>
        /// Shared instance used by the static LogExceptionReport; it is a plain public static
        /// field, so assigning it changes the target for every caller.
        /// </summary>
        public static Meltavex.Instrumentation.Logging Default = new Instrumentation.Logging(new BasicInstrumentationManager());
        
        /// <summary>
        /// Priority used by the overloads that take neither a priority nor a severity, such as
        /// Notify(msg) and Warning(msg, exception); the Verbose overloads use 10 instead.
        /// </summary>
        public const int DefaultPriority = 5;

        /// <summary>
        ///The 'Context' classes provide an implementation of IEnumerable
        ///for collecting context. The keys are the context names and the elements
        ///are the context values.
        /// 
        /// It is possible to use the same key twice.
        ///
        /// The ToString() method can be used to generate a
        /// string containing context name and value pairs
        ///
        /// These context names and values can be read back in from the string
        /// using the Context.FromString() static method
        /// </summary>
        [Serializable]
        public class Context : Dictionary<string, string>
            {
            const char KeyValueDelimiter = '=';
            const char PairDelimiter = ';';

            public Context() : base() { }

            /// <summary>
            /// Starts the context with a single pair, e.g. new Context("Location", "Load").
            /// </summary>
            public Context(string name, string value)
                {
                this[name] = value;
                }

            /// <summary>
            /// Keys and values are paired by position. Keys beyond the values get an empty string,
            /// and extra values are ignored. For keys {a, b, c} and values {1}, the result is a=1,
            /// b="", c="". A repeated key keeps its last value.
            /// </summary>
            public Context(string[] keys, string[] values)
                {
                int v = 0;
                foreach (string name in keys)
                    {
                    this[name] = (values.Length > v) ? values[v++] : String.Empty;
                    }
                }

            /// <summary>
            /// Deserialization constructor that Dictionary's ISerializable support needs to rebuild
            /// a serialized Context.
            /// </summary>
            protected Context(SerializationInfo info, StreamingContext context) : base(info, context) { }

            /// <summary>
            /// Each pair is written as "key=value; ", with NUL characters removed from the value
            /// only. Audit and LogEvent store this string.
            /// </summary>
            public override string ToString()
                {
                StringBuilder sb = new StringBuilder();
                foreach (string key in this.Keys)
                    {
                    sb.Append(string.Format("{0}{1}{2}{3} ", key, KeyValueDelimiter, ScrubString(this[key]), PairDelimiter));
                    }

                return sb.ToString();
                }

            public static Context FromString(string contextString)
                {
                return FromString<Context>(contextString);
                }

            /// <summary>
            /// Splits on ';' and then on '='. Only pieces that give exactly two non-empty parts are
            /// kept, so "a=" and "a=b=c" are dropped. A later duplicate key overwrites an earlier
            /// one.
            /// </summary>
            public static T FromString<T>(string contextString) where T : Context, new()
                {

                T context = new T();
                // First split the pairs, then split each pair into name and value
                foreach (string pair in contextString.Split(PairDelimiter))
                    {
                    string[] parts = pair.Split(new char[] { KeyValueDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                        {
                        context[parts[0]] = parts[1];
                        }
                    }

                return context;
                }

            /// <summary>
            /// Arguments are read as alternating key and value. A null becomes an empty string, and
            /// with an odd count the last key gets an empty value.
            /// </summary>
            public static Context FromArgs(params object[] args)
                {
                Context context = new Context();
                // FromArgs(null) gives an empty context rather than throwing.
                if (args == null)
                    {
                    return context;
                    }

                for (int i = 0; i < args.Length; i += 2)
                    {
                    string key = (args[i] ?? string.Empty).ToString();
                    string value = (i + 1 >= args.Length ? string.Empty : (args[i + 1] ?? string.Empty)).ToString();

                    // A repeated key gets the first free numeric suffix. For
                    // ("id",1,"id",2,"id",3), the second key becomes id_1; the third finds id_1
                    // taken and becomes id_2.
                    if (context.ContainsKey(key))
                        {
                        //ensure unique
                        int index = 1;
                        while (context.ContainsKey(key + "_" + index))
                            {
                            index++;
                            }
                        key = key + "_" + index;
                        }
                    context.Add(key, value);

                    }

                return context;
                }
            }

        /// <summary>
        /// Set only by the constructors; every store call goes through this manager.
        /// </summary>
        private IInstrumentationManager _instrumentationManager;
        public IInstrumentationManager InstrumentationManager { get { return _instrumentationManager; } }
        /// <summary>
        /// Read by LogEvent for UserName and SystemID; when it is null, both stay null.
        /// </summary>
        public Meltavex.Security.AuthenticationToken AuthenticationToken { get; set; }
        
        public Logging(IInstrumentationManager instrumentationManager)
            {
            _instrumentationManager = instrumentationManager;
            AuthenticationToken = null;
            }

        public Logging(IInstrumentationManager instrumentationManager, AuthenticationToken authToken)
            {
            _instrumentationManager = instrumentationManager;
            AuthenticationToken = authToken;
            }

        /// <summary>
        /// Disposes the manager if it implements IDisposable, including a manager other Logging
        /// instances still use.
        /// </summary>
        public void Dispose()
            {
            IDisposable disposable = this.InstrumentationManager as IDisposable;
            if (disposable != null)
                {
                disposable.Dispose();
                }
            }

        #region Logging Display
        /// <summary>
        /// Cache filled on the first read of LoggingDisplayAssemblies and kept for the life of the
        /// process; null means the registry has not been read yet.
        /// </summary>
        static string[] _loggingDisplayAssemblies = null;
        /// <summary>
        /// Cache for LoggingDisplayLevel; it has no value until the first read.
        /// </summary>
        static int? _loggingDisplayLevel = null;

        /// <summary>
        /// Gets the assemblies specified in the registry at SOFTWARE\MeltaVex\NovaPacs\8.x\LoggingDisplay\Assemblies.
        /// Assemblies in that key must be seperated by any combination of the following delimiters '|', ',', ';' or ':'.
        /// </summary>
        public static string[] LoggingDisplayAssemblies
            {
            get
                {
                //Initialize the list the first time it is requested to cut back on registry reads in the future
                //It won't be updated during runtime, but that's something we can live with.
                if (_loggingDisplayAssemblies == null)
                    {
                    const string NovaProductHive = @"SOFTWARE\MeltaVex\NovaPacs\8.x\LoggingDisplay";
                    const string NovaAssemblyValue = "Assemblies";

                    RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(NovaProductHive);
                    // The empty array is cached first, so a missing key still counts as loaded and
                    // is not read again.
                    _loggingDisplayAssemblies = new string[0];

                    if (regKey != null)
                        {
                        string choices = (string)regKey.GetValue(NovaAssemblyValue, string.Empty);
                        // Spaces are removed and the text is lowercased before splitting, so "
                        // Foo.dll | Bar " gives ["foo.dll", "bar"].
                        choices = choices.Replace(" ", string.Empty).ToLower();
                        _loggingDisplayAssemblies = choices.Split(new char[] { '|', ',', ';', ':' }, StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                return _loggingDisplayAssemblies;
                }
            }

        /// <summary>
        /// Gets the level specified in the registry at SOFTWARE\MeltaVex\NovaPacs\8.x\LoggingDisplay\Level.
        /// A value of 0 indicates that all logging messages will be displayed.
        /// </summary>
        public static int LoggingDisplayLevel
            {
            get
                {
                //Initialize the value the first time it is requested to cut back on registry reads in the future
                //It won't be updated during runtime, but that's something we can live with.
                if (!_loggingDisplayLevel.HasValue)
                    {
                    const string NovaProductHive = @"SOFTWARE\MeltaVex\NovaPacs\8.x\LoggingDisplay";
                    const string NovaLevelValue = "Level";

                    RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(NovaProductHive);
                    // Zero is stored before the registry is read, so a missing key or a value that
                    // does not parse leaves the level at 0.
                    _loggingDisplayLevel = 0;

                    if (regKey != null)
                        {
                        string level = (string)regKey.GetValue(NovaLevelValue, "0");
                        // "3" parses to 3, while "abc" fails TryParse and leaves 0.
                        if (level != "0")
                            {
                            int iLevel = 0;
                            if (int.TryParse(level, out iLevel))
                                {
                                _loggingDisplayLevel = iLevel;
                                }
                            }
                        }
                    }
                return _loggingDisplayLevel.Value;
                }
            }
        #endregion

        #region Statistic

        /// <summary>
        /// Passes a ready-built statistic to the store without changing it.
        /// </summary>
        public void Statistic(Statistic statistic)
            {
            try
                {
                if (this._instrumentationManager.StatisticStore != null)
                    {
                    _instrumentationManager.StatisticStore.Add(statistic);
                    }
                }
            catch (Exception ex) { HandleException(ex); }
            }

        public void Statistic(String name, Statistic.StatisticProperty[] properties)
            {
            try
                {
                // Built inside the try, so a failure while adding properties is reported through
                // HandleException like a storage failure.
                Statistic statistic = new Statistic(name, true);
                statistic.AddProperties(properties);
                
                if (this._instrumentationManager.StatisticStore != null)
                    {
                    _instrumentationManager.StatisticStore.Add(statistic);
                    }
                }
            catch (Exception ex) { HandleException(ex); }
            }

        /// <summary>
        /// The whole array goes to the store in one AddRange call.
        /// </summary>
        public void Statistic(Statistic[] statistics)
            {
            try
                {
                if (this._instrumentationManager.StatisticStore != null)
                    {
                    this._instrumentationManager.StatisticStore.AddRange(statistics);
                    }
                }
            catch (Exception ex) { HandleException(ex); }
            }

        #endregion

        #region Audit

        public void Audit(string operation, string details, string user)
            {
            // Named nulls pick the full overload, with no reference attached.
            Audit(operation, details, user, null, referenceID: null, referenceType: null);
            }

        public void Audit(string operation, string details, string user, Context context)
            {
            Audit(operation, details, user, context, referenceID: null, referenceType: null);
            }

        public void Audit(string operation, string details, string user, Context context, long? referenceID = null, ReferenceType? referenceType = null)
            {
            // Built outside LogAudit's try, so only the store call is guarded. Details are
            // scrubbed of NUL characters; operation and user are stored as given.
            Audit AuditLogEntry = new Audit(true);
            AuditLogEntry.Operation = operation;
            AuditLogEntry.Details = ScrubString(details);
            AuditLogEntry.UserName = user;
            AuditLogEntry.Context = (context == null ? null : context.ToString());
            AuditLogEntry.ReferenceID = referenceID;
            // When no reference type is given, the entry's ReferenceType keeps its initial value.
            if (referenceType.HasValue) AuditLogEntry.ReferenceType = (byte)(int)referenceType.Value;
            LogAudit(AuditLogEntry);
            }

        /// <summary>
        /// Records the pairs of all contexts, in the order given; a key used by more than one
        /// context gets a numeric suffix (see Context.FromArgs). Null contexts are skipped.
        /// </summary>
        public void Audit(string operation, string details = null, string userName = null, params Context[] context)
            {
            // The pairs of all contexts are put into one alternating key/value list so FromArgs
            // can suffix repeats. Contexts {a=1} and {a=2} give a=1, a_1=2.
            var args = new List<object>();
            if (context != null)
                foreach (Context c in context)
                    if (c != null)
                        foreach (KeyValuePair<string, string> pair in c)
                            {
                            args.Add(pair.Key);
                            args.Add(pair.Value);
                            }
            // With no pairs at all, null is passed, the same as the overloads called without a
            // context.
            Audit(operation, details, userName, args.Count == 0 ? null : Context.FromArgs(args.ToArray()), referenceID: null, referenceType: null);
            }

        private void LogAudit(Audit a)
            {
            try
                {
                if (this._instrumentationManager.AuditStore != null)
                    {
                    this._instrumentationManager.AuditStore.Add(a);
                    }
                }
            catch (Exception ex) 
                {
                HandleException(ex);
                }
            }


        #endregion

        #region Verbose

        public void Verbose(string msg)
            {
            // The cast selects the exception overload. A null exception gives null details and an
            // empty callstack string.
            Verbose(msg, (Exception)null);
            }

        public void Verbose(string msg, string details)
            {
            // All Verbose overloads log with priority 10 and TraceEventType.Verbose.
            LogEvent(TraceEventType.Verbose, 10, msg, details, null, null);
            }

        public void Verbose(string msg, string details, Context context)
            {
            LogEvent(TraceEventType.Verbose, 10, msg, details, context, null);
            }

        public void Verbose(string msg, Exception exception)
            {
            LogEvent(TraceEventType.Verbose, 10, msg, Logging.ExceptionMessages(exception), null, Logging.ExceptionCallstack(exception));
            }

        /// <summary>
        /// Formats a message with all arguments and log it as a Low-Priority message.
        /// If the message already contains all of the params, you should use the except parameters version to just msg.
        /// This overload is useful when you need to make quick logging messages but don't want to be bothered with writing
        /// up a message that includes all of the parameters which makes it hard to read.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Verbose(string msg, params object[] args)
            {
            // Verbose(msg, "text") with one string binds to Verbose(msg, details), so that string
            // becomes details rather than an argument. MsgAndArgList("Load", {7, null}) gives
            // "Load  args (  '7' '<null>' )".
            string messageWithArgs = MessageBuilder.MsgAndArgList(msg, args);
            Verbose(messageWithArgs);
            }

        #endregion

        #region Notify

        public void Notify(string msg)
            {
            // The cast selects Notify(msg, details), which logs as Information with
            // DefaultPriority.
            Notify(msg, (string)null);
            }

        public void Info(string msg)
            {
            // Same as Notify(msg).
            Notify(msg);
            }

        public void Notify(string msg, string details)
            {
            LogEvent(TraceEventType.Information, msg, details);
            }

        public void Notify(string msg, string details, Context context)
            {
            LogEvent(TraceEventType.Information, msg, details, context, null);
            }

        public void Notify(string msg, string details, Context context, int priority)
            {
            // The only Notify overload where the caller chooses the priority.
            LogEvent(TraceEventType.Information, priority, msg, details, context, null);
            }

        #endregion

        #region Error

        public void Error(string msg)
            {
            // Goes through Error(msg, exception) and Error(msg, exception, context), ending at
            // Severe severity with no context.
            Error(msg, (Exception)null);
            }

        public void Error(string msg, Exception exception)
            {
            // Error(msg, exception) binds here rather than to the caller-info overload below,
            // because this overload needs no optional parameters. So it records no Location.
            Error(msg, exception, (Context)null);
            }

        /// <summary>
        /// The calling member is recorded as the "Location" context, as LogExceptionReport does.
        /// </summary>
        public void Error(string msg, Exception exception, [CallerMemberName] string memberName = "")
            {
            // Reached only when a third string argument is given, since two-argument calls bind to
            // the overload above.
            Error(msg, exception, new Context("Location", memberName));
            }

        public void Error(string msg, Exception exception, Context context)
            {
            // Exceptions logged without a stated severity are recorded as Severe.
            Error(msg, ErrorSeverity.Severe, exception, context);
            }

        public void Error(string msg, ErrorSeverity severity)
            {
            Error(msg, severity, (Exception)null);
            }

        public void Error(string msg, string details, Context context)
            {
            Error(msg, details, ErrorSeverity.Severe, context, null);
            }

        public void Error(string msg, ErrorSeverity severity, Exception exception)
            {
            Error(msg, severity, exception, null);
            }

        public void Error(string msg, ErrorSeverity severity, Context context)
            {
            Error(msg, severity, null, context);
            }

        public void Error(string msg, ErrorSeverity severity, Exception exception, Context context)
            {
            // The exception's messages become the details and its stack traces the callstack. A
            // null exception gives null details and an empty callstack.
            Error(msg, ExceptionMessages(exception), severity, context, ExceptionCallstack(exception));
            }

        public void Error(string msg, ErrorSeverity severity, Exception exception, Context context, string details)
            {
            // Explicit details replace the exception's messages; only the stack traces are taken
            // from the exception.
            Error(msg, details, severity, context, ExceptionCallstack(exception));
            }

        private void Error(string msg, string details, ErrorSeverity severity, Context context, string callstack)
            {
            // Only Critical maps to TraceEventType.Critical; every other severity is logged as
            // Error. The numeric value of the severity is used as the priority.
            TraceEventType type = (severity == ErrorSeverity.Critical ? TraceEventType.Critical : TraceEventType.Error);
            LogEvent(type, (int)severity, msg, details, context, callstack);
            }

        #endregion

        #region Warning

        public void Warning(string msg)
            {
            // Ends at Warning(msg, exception) with a null exception, so details are null and no
            // callstack is recorded.
            Warning(msg, (Exception)null);
            }

        public void Warning(string msg, string details, Context context)
			{
			LogEvent(TraceEventType.Warning, msg, details, context, null);
			}

        public void Warning(string msg, Exception exception)
            {
            // Unlike the overload with a context, this one records the exception's messages but
            // not its stack traces.
            LogEvent(TraceEventType.Warning, msg, ExceptionMessages(exception));
            }

        public void Warning(string msg, Exception exception, Context context)
            {
            LogEvent(TraceEventType.Warning, msg, ExceptionMessages(exception), context, ExceptionCallstack(exception));
            }

        /// <summary>
        /// The calling member, file and line are recorded as the "Location" context, e.g.
        /// "ProductName (/path/File.cs:70)".
        /// </summary>
        public void Warning(string msg, Exception exception, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
            {
            // As with Error, a call with only msg and exception binds to Warning(msg, exception)
            // instead, so this overload is used only when memberName or a later caller argument is
            // given explicitly. The compiler still fills in the path and line.
            Warning(msg, exception, new Context("Location", string.Format("{0} ({1}:{2})", memberName, sourceFilePath, sourceLineNumber)));
            }

        public void Warning(string msg, Exception exception, ErrorSeverity severity)
            {
            // The severity is used only as the priority; the event type stays Warning.
            LogEvent(TraceEventType.Warning, (int)severity, msg, ExceptionMessages(exception));
            }

        public void Warning(string msg, Exception exception, ErrorSeverity severity, Context context)
            {
            LogEvent(TraceEventType.Warning, (int)severity, msg, ExceptionMessages(exception), context, ExceptionCallstack(exception));
            }

        public void Warning(string msg, ErrorSeverity severity)
            {
            LogEvent(TraceEventType.Warning, (int)severity, msg, null, null, null);
            }

        #endregion

        #region Internal LogEvent

        internal void LogEvent(TraceEventType type, string message)
            {
            // These overloads fill in DefaultPriority and null context and callstack, and all end
            // in the virtual LogEvent below.
            LogEvent(type, DefaultPriority, message, null);
            }

        internal void LogEvent(TraceEventType type, string message, string details)
            {
            LogEvent(type, DefaultPriority, message, details);
            }

        internal void LogEvent(TraceEventType type, int priority, string message, string details)
            {
            LogEvent(type, priority, message, details, null, null);
            }

        internal void LogEvent(TraceEventType type, string message, string details, Context context, string callstack)
            {
            LogEvent(type, DefaultPriority, message, details, context, callstack);
            }

        /// <summary>
        /// May be overridden in other classes
        /// </summary>
        /// <param name="type"></param>
        /// <param name="priority"></param>
        /// <param name="message"></param>
        /// <param name="details"></param>
        /// <param name="context"></param>
        /// <param name="callstack"></param>
        protected internal virtual void LogEvent(TraceEventType type, int priority, string message, string details, Context context, string callstack)
            {
            try
                {
                // The token is read once, so UserName and SystemID come from the same token even
                // if the property is reassigned during the call.
                AuthenticationToken token = AuthenticationToken;
                Event e = new Event(true);
                // hash % 65535 lies strictly between -65535 and 65535, so Math.Abs cannot
                // overflow, and the code falls in 0..65534; e.g. a hash of -70000 gives -4465, so
                // the code is 4465. string.GetHashCode is not guaranteed to be the same across
                // processes or runtimes, so codes are only reliably equal within one process.
                e.Code = (message == null ? null : (int?)Math.Abs(message.GetHashCode() % 65535));
                e.Priority = priority;
                // The enum name, e.g. "Warning", is the text EventFilter.Severities is compared
                // against.
                e.Severity = type.ToString();
                e.Message = message;
                // Only details are scrubbed of NUL characters; the message is stored as given.
                e.Details = ScrubString(details);
                e.Context = (context == null ? null : context.ToString());
                e.CallStack = callstack;
                e.UserName = (token == null ? null : token.UserInformation.UserName);
                e.SystemID = (token == null ? (Guid?)null : token.SystemID);
                AddActivityProperties(e);

                // With no event store configured, the event is built and then discarded.
                if (this._instrumentationManager.EventStore != null)
                    {
                    _instrumentationManager.EventStore.Add(e);
                    }
                }
            catch (Exception ex) { HandleException(ex); }
            }

        private void AddActivityProperties(Event e)
            {
            // An empty ActivityId leaves Activity unset instead of storing a zero GUID.
            Guid activity = Trace.CorrelationManager.ActivityId;
            if (!activity.Equals(Guid.Empty))
                {
                e.Activity = activity.ToString();
                }

            Stack categories = Trace.CorrelationManager.LogicalOperationStack;
            if (categories.Count > 0)
                {
                // Entries are enumerated from the most recently pushed operation down. A
                // non-string entry makes the cast throw, and LogEvent's catch then traces the
                // failure without storing the event.
                foreach (string category in categories)
                    {
                    e.AddCategory(category);
                    }
                }
            }

        private void HandleException(Exception ex)
            {
            // Only writes to the trace listeners; the record that failed is not stored or retried.
            Trace.WriteLine(String.Format("{0} Exceptions:{1}", "Unable to log information.", Logging.ExceptionMessages(ex)));
            }

        #endregion

        #region Exception Extensions

        /// <summary>
        /// Walks from the outermost exception inward, one line each: message, then any Data, then a
        /// newline. An outer "A" wrapping "B" gives "A" + NewLine + "B" + NewLine, and a null
        /// exception gives null rather than "".
        /// </summary>
        public static string ExceptionMessages(Exception ex)
            {
            string exMsg = null;

            while (ex != null)
                {
                exMsg += String.Format("{0}{1}{2}", ex.Message, ExceptionDataString(ex), Environment.NewLine);
                ex = ex.InnerException;
                }

            return exMsg;
            }

        /// <summary>
        /// Only string keys are written, so Data {"id"=5} gives " (id=5;)". Data holding only
        /// non-string keys gives " ()".
        /// </summary>
        private static string ExceptionDataString(Exception ex)
            {
            if (ex.Data == null || ex.Data.Count == 0)
                {
                return null;
                }

            StringBuilder sb = new StringBuilder();
            foreach (object key in ex.Data.Keys)
                {
                if (key is string)
                    {
                    sb.AppendFormat("{0}={1};", key, ex.Data[key]);
                    }
                }

            return string.Format(" ({0})", sb.ToString());
            }

        /// <summary>
        /// Stack traces are reversed so the innermost exception's trace comes first. A null
        /// exception gives an empty string.
        /// </summary>
        public static string ExceptionCallstack(Exception ex)
            {
            List<string> exceptionCallstack = new List<string>();
            while (ex != null)
                {
                exceptionCallstack.Add(ex.StackTrace);
                ex = ex.InnerException;
                }

            exceptionCallstack.Reverse();

            return string.Join(Environment.NewLine, exceptionCallstack.ToArray());
            }

        /// <summary>
        /// Logs an exception report
        /// </summary>
        /// <param name="callerContext">Used to put location information in the log, usually funciton name</param>
        /// <param name="ex">Exception to include in the report</param>
        /// <param name="details">null, or additional details to include in the report</param>
        /// <param name="loggingContext"></param>
        public static void LogExceptionReport(string callerContext, Exception ex, string details, Context loggingContext)
            {
            // Details become the exception's messages followed by the caller's details and "; ".
            // For exception "Boom" and details "step 2", this gives "Boom" + NewLine + "step 2; ".
            // With a null exception, the messages part adds nothing.
            if (details == null) details = String.Empty;
            details = Logging.ExceptionMessages(ex) + (details == String.Empty ? details : details + "; ");
            // The pairs are copied into a new Context, so the caller's context is not changed.
            Context reportContext = new Instrumentation.Logging.Context();
            if (loggingContext != null) foreach (KeyValuePair<string, string> pair in loggingContext) reportContext[pair.Key] = pair.Value;
            loggingContext = reportContext;
            // Entries are set on a copy of the supplied context, so existing "Location" or
            // "ExceptionType" values are replaced in the report only.
            loggingContext["Location"] = callerContext;
            if (ex != null)
                {
                loggingContext["ExceptionType"] = ex.GetType().Name;
                // A report exists only if CreateMeltavexExceptionReport has marked the exception.
                // It is appended after a "; " separator unless details already end with one.
                string exReport = LoggingExtensions.GetMeltavexExceptionReport(ex);
                if (exReport != null && exReport != String.Empty)
                    {
                    details += ((details.EndsWith("; ")) ? String.Empty : "; ") + exReport;
                    }
                }
            // Logged through the static Default instance, not an instance the caller owns. The
            // details overload is used, so the exception's messages appear only through the
            // details built above, while the callstack still comes from ex. Minor severity is
            // logged as TraceEventType.Error.
            Meltavex.Instrumentation.Logging.Default.Error("An unexpected error occurred but a report was generated.", ErrorSeverity.Minor, ex, loggingContext, details);
            }

        #endregion

        /// <summary>
        /// Removes NUL characters; null passes through unchanged. Applied to event and audit
        /// details and to Context values.
        /// </summary>
        private static string ScrubString(string input)
            {
            if (input == null)
                {
                return null;
                }  
            return input.Replace("\0", String.Empty);
            }
        } // class
    }
