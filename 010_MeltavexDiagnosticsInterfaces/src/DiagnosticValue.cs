using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// A class that represents a value for a particular named point of state.
    /// </summary>
    [DataContract]
    [Serializable]
    public class DiagnosticValue
    {
        /// <summary>
        /// Gets the untyped object that represents the value.
        /// </summary>
        [DataMember]
        public object Value { get; private set; }

        /// <summary>
        /// Gets the encoded value suitable for display as a string and for transmission as a DataContract.
        /// </summary>
        [DataMember]
        public string EncodedValue { get; private set; }

        /// <summary>
        /// Decodes a value from an encoded string.
        /// </summary>
        /// <param name="encodedValue">The encoded value.</param>
        /// <returns>The type-normalized value.</returns>
        public static DiagnosticValue FromEncodedValue(string encodedValue)
        {
            // Decoding never throws on malformed input, and unparseable text stays as a string.
            // The received text is kept as EncodedValue rather than re-encoded, so its offset and
            // zone suffix survive.
            object value = ValueEncoder.DecodeValue(encodedValue);
            return new DiagnosticValue(encodedValue, value);
        }

        /// <summary>
        /// Pairs an already decoded value with the exact text it came from.
        /// </summary>
        private DiagnosticValue(string encodedValue, object value)
        {
            EncodedValue = encodedValue;
            Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticValue"/> class.
        /// </summary>
        /// <param name="value">A default diagnostic value.</param>
        protected internal DiagnosticValue(DiagnosticValue value)
        {
            // Copies both members as they are, so a derived state keeps the same encoding. A null
            // value throws NullReferenceException.
            Value = value.Value;
            EncodedValue = value.EncodedValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticValue"/> class.
        /// </summary>
        /// <param name="value">The value to set.</param>
        public DiagnosticValue(long value)
        {
            Value = value;
            EncodedValue = ValueEncoder.EncodeValue(value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticValue"/> class.
        /// </summary>
        /// <param name="value">The value to set.</param>
        public DiagnosticValue(double value)
        {
            Value = value;
            EncodedValue = ValueEncoder.EncodeValue(value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticValue"/> class.
        /// </summary>
        /// <param name="value">The value to set.</param>
        public DiagnosticValue(DateTime value)
        {
            Value = value;
            // Throws NotSupportedException for an Unspecified kind unless the value is
            // DateTime.MaxValue or MinValue.
            EncodedValue = ValueEncoder.EncodeValue(value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticValue"/> class.
        /// </summary>
        /// <param name="value">The value to set.</param>
        public DiagnosticValue(string value)
        {
            Value = value;
            EncodedValue = ValueEncoder.EncodeValue(value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticValue"/> class.
        /// </summary>
        /// <param name="value">The value to set.</param>
        public DiagnosticValue(TimeSpan value)
        {
            Value = value;
            EncodedValue = ValueEncoder.EncodeValue(value);
        }
    }
}
