using System;
using System.Runtime.Serialization;
using System.Text;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Represents an ad-hoc state value.
    /// </summary>
    [DataContract]
    [Serializable]
    public class AdHocState : DiagnosticValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AdHocState"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the state value.</param>
        /// <param name="value">The value associated with the state.</param>
        public AdHocState(string fullName, long value) : base(value)
        {
            FullName = fullName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdHocState"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the state value.</param>
        /// <param name="value">The value associated with the state.</param>
        public AdHocState(string fullName, DateTime value) : base(value)
        {
            FullName = fullName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdHocState"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the state value.</param>
        /// <param name="value">The value associated with the state.</param>
        public AdHocState(string fullName, string value) : base(value)
        {
            FullName = fullName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdHocState"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the state value.</param>
        /// <param name="value">The value associated with the state.</param>
        public AdHocState(string fullName, double value) : base(value)
        {
            FullName = fullName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdHocState"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the state value.</param>
        /// <param name="value">The value associated with the state.</param>
        public AdHocState(string fullName, TimeSpan value) : base(value)
        {
            FullName = fullName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdHocState"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the state.</param>
        /// <param name="value">The value associated with the state.</param>
        public AdHocState(string fullName, DiagnosticValue value) : base(value)
        {
            FullName = fullName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdHocState"/> class.
        /// </summary>
        /// <param name="fullName">The full name of the state.</param>
        /// <param name="exception">The exception that happened when attempting to collect the state.</param>
        public AdHocState(string fullName, Exception exception) : base(string.Empty)
        {
            FullName = fullName;
            Error = true;
            // A null exception does not throw here, because ToText then returns only a line break.
            ErrorDescription = exception.ToText();
        }

        /// <summary>
        /// Gets the full name of this ad-hoc state.
        /// </summary>
        [DataMember]
        public string FullName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the state was an error.
        /// </summary>
        [DataMember]
        public bool Error { get; private set; }

        /// <summary>
        /// Gets or sets a description of the error encountered, if an error exists.
        /// </summary>
        [DataMember]
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// Extensions for ad-hoc states.
    /// </summary>
    public static class AdHocStateExtensions
    {
        /// <summary>
        /// Gets a default string representation of an ad-hoc state.
        /// </summary>
        /// <param name="state">The state to represent as a string.</param>
        /// <returns>A default string representation.</returns>
        public static string GetDefaultFormattedString(this AdHocState state)
        {
            // A state with no value displays as an empty string.
            if (state.Value == null) return string.Empty;

            object t = state.Value;
            if (t is DateTime) {
                DateTime dateTime = (DateTime)t;
                // Formats with the current culture's full date and time pattern. The suffix is
                // always the standard-time initials, even during daylight saving time.
                return dateTime.ToLocalTime().ToString("F") + " " + ValueEncoder.LocalTimeZoneAbbreviation;
            }
        
			if (t is long) {
                long l = (long)t;
                // Uses current-culture grouping with no decimals, for example 1234567 becomes
                // "1,234,567" in en-US.
                return l.ToString("n0");
            }
        
			if (t is double) {
                double d = (double)t;
                // Uses two decimals by default, for example 1234.5 becomes "1,234.50" in en-US.
                return d.ToString("n");
            }
        
		    // Strings and TimeSpans fall through to their own ToString.
		    return state.Value.ToString();
        }

        /// <summary>
        /// Converts an exception, including the stack trace of all stacked exceptions, to a text value
        /// </summary>
        /// <param name="e">The exception to convert to a string</param>
        /// <returns>The exception, with stack trace, converted to text</returns>
        public static string ToText(this Exception e)
        {
            var text = new StringBuilder();
            var stackTraces = new System.Collections.Generic.List<string>();

            // Walks from the outermost exception inward, so messages are listed outer first.
            while (e != null)
            {
                text.AppendLine(e.Message + ExceptionDataString(e));
                stackTraces.Add(e.StackTrace);
                e = e.InnerException;
            }
            // Reversing puts the innermost trace first. A never-thrown exception adds an empty
            // line because its StackTrace is null.
            stackTraces.Reverse();
            text.AppendLine(String.Join(Environment.NewLine, stackTraces.ToArray()));

            return text.ToString();
        }

        private static string ExceptionDataString(Exception ex)
        {
            // Returning null adds nothing when concatenated to the message.
            if (ex.Data == null || ex.Data.Count == 0) return null;
            
			var builder = new StringBuilder();
            foreach (object key in ex.Data.Keys) {
                // Keys that are not strings are skipped, so {"id"=5} gives " (id=5;)". If no key
                // is a string, the result is " ()".
                if (key is string) {
                    builder.AppendFormat("{0}={1};", key, ex.Data[key]);
                }
            }
            return string.Format(" ({0})", builder);
        }
    }
}
