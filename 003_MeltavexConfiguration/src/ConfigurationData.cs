/*
 * Defines three data-contract classes that carry a configuration record, a definition record and a
 * single-string query result through serialization. Each class keeps private backing fields behind
 * public properties whose setters assign only when the new value differs, and whose DataMember
 * Order fixes the element sequence on the wire. DateTime setters restamp unspecified-kind values
 * as UTC before storing them, while values already marked Local or Utc pass through unchanged.
 * Every class sends deserialization through an OnDeserializing callback into a private Initialize
 * method, because the serializer builds instances without calling constructors.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Meltavex.Configuration { 
        /// <summary>
        /// IsReference=true makes the serializer emit reference ids, so one instance shared by
        /// several parts of a graph is written once and cycles survive a round trip; readers of the
        /// payload must honour those reference markers.
        /// </summary>
        [DataContract(IsReference=true)]
        public class ConfigurationDefinitionInfo {
            /// <summary>
            /// Runs before any DataMember is read; since DataContractSerializer skips the
            /// constructor, this is the only place where per-instance setup reaches a deserialized
            /// object. EditorBrowsable Never hides this public method from IntelliSense.
            /// </summary>
            [OnDeserializing()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public void OnDeserializing(StreamingContext context) {
                this.Initialize();
            }
            
            /// <summary>
            /// Backing fields start as null strings and DateTime.MinValue until a setter or the
            /// deserializer fills them.
            /// </summary>
            private string _DefinitionName;
            
            private string _ConfigurationType;
            
            private string _Description;
            
            private string _Contents;
            
            private string _EditedBy;
            
            private System.DateTime _CreatedUTC;
            
            private System.DateTime _UpdatedUTC;
            
            public ConfigurationDefinitionInfo() {
            }
            
            /// <summary>
            /// Orders 1 through 7 set the XML element sequence; DataContractSerializer reads
            /// elements in that order, so renumbering or inserting a member changes the contract
            /// for existing payloads.
            /// </summary>
            [DataMember(Order=1)]
            public string DefinitionName {
                get {
                    return this._DefinitionName;
                }
                set {
                    // String != compares contents, not references, so assigning an equal string is
                    // skipped; the stored value ends up the same either way.
                    if ((this._DefinitionName != value)) {
                        this._DefinitionName = value;
                    }
                }
            }
            
            [DataMember(Order=2)]
            public string ConfigurationType {
                get {
                    return this._ConfigurationType;
                }
                set {
                    if ((this._ConfigurationType != value)) {
                        this._ConfigurationType = value;
                    }
                }
            }
            
            [DataMember(Order=3)]
            public string Description {
                get {
                    return this._Description;
                }
                set {
                    if ((this._Description != value)) {
                        this._Description = value;
                    }
                }
            }
            
            [DataMember(Order=4)]
            public string Contents {
                get {
                    return this._Contents;
                }
                set {
                    if ((this._Contents != value)) {
                        this._Contents = value;
                    }
                }
            }
            
            [DataMember(Order=5)]
            public string EditedBy {
                get {
                    return this._EditedBy;
                }
                set {
                    if ((this._EditedBy != value)) {
                        this._EditedBy = value;
                    }
                }
            }
            
            [DataMember(Order=6)]
            public System.DateTime CreatedUTC {
                get {
                    return this._CreatedUTC;
                }
                set {
                    // Because DataMember sits on the property, deserialized values also pass
                    // through this setter, so incoming unspecified-kind times are normalized too.
                    if ((value.Kind == DateTimeKind.Unspecified))
                    {
                        // ToLocalTime treats an unspecified value as UTC and ToUniversalTime
                        // converts it back, so the clock reading is kept and only Kind becomes
                        // Utc: 10:00 unspecified on a UTC+2 machine goes to 12:00 Local, then back
                        // to 10:00 Utc.
                        value = value.ToLocalTime().ToUniversalTime();
                    }
                    // DateTime.Equals compares ticks only and ignores Kind, so setting 10:00 Local
                    // over a stored 10:00 Utc is skipped and the stored Kind stays Utc.
                    if ((this._CreatedUTC.Equals(value) != true)) {
                        this._CreatedUTC = value;
                    }
                }
            }
            
            [DataMember(Order=7)]
            public System.DateTime UpdatedUTC {
                get {
                    return this._UpdatedUTC;
                }
                set {
                    if ((value.Kind == DateTimeKind.Unspecified))
                    {
                        value = value.ToLocalTime().ToUniversalTime();
                    }
                    if ((this._UpdatedUTC.Equals(value) != true)) {
                        this._UpdatedUTC = value;
                    }
                }
            }
            
			/// <summary>
			/// Called only from OnDeserializing; the parameterless constructor does not call it, so
			/// setup placed here reaches deserialized instances but not ones created with new.
			/// </summary>
			private void Initialize() {
			}
        }
        /// <summary>
        /// Carries one configuration record in fifteen ordered members; beyond the definition
        /// fields it adds a Guid id, an optional system id, Application and Product strings,
        /// parameter data, an optional expiry and two tri-state flags.
        /// </summary>
        [DataContract(IsReference=true)]
        public class ConfigurationInfo {
            [OnDeserializing()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public void OnDeserializing(StreamingContext context) {
                this.Initialize();
            }
            
            private System.Guid _ConfigurationID;
            
            private string _DefinitionName;
            
            private string _ConfigurationType;
            
            private string _Contents;
            
            /// <summary>
            /// Nullable fields keep an absent value distinct from a default one: a null SystemID or
            /// ExpirationUTC is not the same stored value as Guid.Empty or DateTime.MinValue.
            /// </summary>
            private System.Nullable<System.Guid> _SystemID;
            
            private string _ParameterData;
            
            private string _Application;
            
            private string _Product;
            
            private string _Description;
            
            private string _EditedBy;
            
            private System.DateTime _CreatedUTC;
            
            private System.DateTime _UpdatedUTC;
            
            private System.Nullable<System.DateTime> _ExpirationUTC;
            
            /// <summary>
            /// IsEditLocal and IsExpired are tri-state: null, true and false are three different
            /// stored values, so callers must handle null rather than treat it as false.
            /// </summary>
            private System.Nullable<bool> _IsEditLocal;
            
            private System.Nullable<bool> _IsExpired;
            
            /// <summary>
            /// As in the definition class, the constructor leaves Initialize uncalled; new
            /// instances start with every field at its type default.
            /// </summary>
            public ConfigurationInfo() {
            }
            
            [DataMember(Order=1)]
            public System.Guid ConfigurationID {
                get {
                    return this._ConfigurationID;
                }
                set {
                    if ((this._ConfigurationID.Equals(value) != true)) {
                        this._ConfigurationID = value;
                    }
                }
            }
            
            [DataMember(Order=2)]
            public string DefinitionName {
                get {
                    return this._DefinitionName;
                }
                set {
                    if ((this._DefinitionName != value)) {
                        this._DefinitionName = value;
                    }
                }
            }
            
            [DataMember(Order=3)]
            public string ConfigurationType {
                get {
                    return this._ConfigurationType;
                }
                set {
                    if ((this._ConfigurationType != value)) {
                        this._ConfigurationType = value;
                    }
                }
            }
            
            [DataMember(Order=4)]
            public string Contents {
                get {
                    return this._Contents;
                }
                set {
                    if ((this._Contents != value)) {
                        this._Contents = value;
                    }
                }
            }
            
            [DataMember(Order=5)]
            public System.Nullable<System.Guid> SystemID {
                get {
                    return this._SystemID;
                }
                set {
                    // Nullable<Guid>.Equals treats two nulls as equal and a null against a value
                    // as different, so switching between null and a Guid always assigns.
                    if ((this._SystemID.Equals(value) != true)) {
                        this._SystemID = value;
                    }
                }
            }
            
            [DataMember(Order=6)]
            public string ParameterData {
                get {
                    return this._ParameterData;
                }
                set {
                    if ((this._ParameterData != value)) {
                        this._ParameterData = value;
                    }
                }
            }
            
            [DataMember(Order=7)]
            public string Application {
                get {
                    return this._Application;
                }
                set {
                    if ((this._Application != value)) {
                        this._Application = value;
                    }
                }
            }
            
            [DataMember(Order=8)]
            public string Product {
                get {
                    return this._Product;
                }
                set {
                    if ((this._Product != value)) {
                        this._Product = value;
                    }
                }
            }
            
            [DataMember(Order=9)]
            public string Description {
                get {
                    return this._Description;
                }
                set {
                    if ((this._Description != value)) {
                        this._Description = value;
                    }
                }
            }
            
            [DataMember(Order=10)]
            public string EditedBy {
                get {
                    return this._EditedBy;
                }
                set {
                    if ((this._EditedBy != value)) {
                        this._EditedBy = value;
                    }
                }
            }
            
            [DataMember(Order=11)]
            public System.DateTime CreatedUTC {
                get {
                    return this._CreatedUTC;
                }
                set {
                    if ((value.Kind == DateTimeKind.Unspecified))
                    {
                        value = value.ToLocalTime().ToUniversalTime();
                    }
                    if ((this._CreatedUTC.Equals(value) != true)) {
                        this._CreatedUTC = value;
                    }
                }
            }
            
            [DataMember(Order=12)]
            public System.DateTime UpdatedUTC {
                get {
                    return this._UpdatedUTC;
                }
                set {
                    if ((value.Kind == DateTimeKind.Unspecified))
                    {
                        value = value.ToLocalTime().ToUniversalTime();
                    }
                    if ((this._UpdatedUTC.Equals(value) != true)) {
                        this._UpdatedUTC = value;
                    }
                }
            }
            
            [DataMember(Order=13)]
            public System.Nullable<System.DateTime> ExpirationUTC {
                get {
                    return this._ExpirationUTC;
                }
                set {
                    // Null skips normalization and is stored as is; only a present value with
                    // unspecified Kind is restamped as UTC, keeping its clock reading.
                    if ((value.HasValue == true))
                    {
                        if ((value.Value.Kind == DateTimeKind.Unspecified))
                        {
                            value = value.Value.ToLocalTime().ToUniversalTime();
                        }
                    }
                    // Nullable.Equals checks HasValue first and then ticks, so an equal time with
                    // a different Kind is skipped here just as in the plain DateTime setters.
                    if ((this._ExpirationUTC.Equals(value) != true)) {
                        this._ExpirationUTC = value;
                    }
                }
            }
            
            [DataMember(Order=14)]
            public System.Nullable<bool> IsEditLocal {
                get {
                    return this._IsEditLocal;
                }
                set {
                    if ((this._IsEditLocal.Equals(value) != true)) {
                        this._IsEditLocal = value;
                    }
                }
            }
            
            [DataMember(Order=15)]
            public System.Nullable<bool> IsExpired {
                get {
                    return this._IsExpired;
                }
                set {
                    if ((this._IsExpired.Equals(value) != true)) {
                        this._IsExpired = value;
                    }
                }
            }
            
            /// <summary>
            /// Reached only through OnDeserializing, as in the definition class.
            /// </summary>
            private void Initialize() {
            }
        }
        /// <summary>
        /// Wraps a single string ReturnValue in a reference-preserving data contract with its own
        /// deserialization hook.
        /// </summary>
        [DataContract(IsReference=true)]
        public class ConfigurationRetrievalSelectDistinctConfigurationTypeResult {
            [OnDeserializing()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public void OnDeserializing(StreamingContext context) {
                this.Initialize();
            }
            
            private string _ReturnValue;
            
            public ConfigurationRetrievalSelectDistinctConfigurationTypeResult() {
            }
            
            /// <summary>
            /// The only member, so the element sequence is just ReturnValue; a null value is kept
            /// as null.
            /// </summary>
            [DataMember(Order=1)]
            public string ReturnValue {
                get {
                    return this._ReturnValue;
                }
                set {
                    if ((this._ReturnValue != value)) {
                        this._ReturnValue = value;
                    }
                }
            }
            
			/// <summary>
			/// Runs only during deserialization, through OnDeserializing.
			/// </summary>
			private void Initialize() {
			}
        }    
   
}
