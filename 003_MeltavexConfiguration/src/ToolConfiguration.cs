/*
 * Describes one tool entry as a reference-preserving data contract with fifteen ordered members:
 * text fields such as display name, file path, mappings and parameter format, integer codes for
 * permission, product and tool type, a byte WriteToFile and a bool DisableTool. Unlike the
 * configuration classes it has no date members and stores every value exactly as given, with no
 * normalization. Initialize is reached both from the constructor and from the OnDeserializing
 * callback, so it is the one place where setup covers new and deserialized instances alike.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Meltavex.Configuration { 
        /// <summary>
        /// IsReference=true writes reference ids, so a tool instance referenced twice in one graph
        /// is serialized once and comes back as a single shared object.
        /// </summary>
        [DataContract(IsReference=true)]
        public class ToolConfiguration {
            /// <summary>
            /// Fires before any member is read and calls Initialize, the step that the serializer's
            /// constructor-free object creation would otherwise skip.
            /// </summary>
            [OnDeserializing()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public void OnDeserializing(StreamingContext context) {
                this.Initialize();
            }
            
            private int _ID;
            
            private string _Description;
            
            private string _DisplayName;
            
            private string _FileFormat;
            
            private string _FilePath;
            
            private string _Location;
            
            private string _Mappings;
            
            private string _ParameterFormat;
            
            private int _PermissionType;
            
            private int _ProductId;
            
            private int _ToolType;
            
            private byte _WriteToFile;
            
            private bool _DisableTool;
            
            private string _ProductName;
            
            private string _ShortName;
            
            /// <summary>
            /// Calls Initialize so both paths match; code added to the constructor body itself
            /// would be skipped when instances come from the serializer.
            /// </summary>
            public ToolConfiguration() {
                this.Initialize();
            }
            
            /// <summary>
            /// Orders 1 to 15 fix the wire sequence; inserting a member between existing Orders
            /// changes what existing payloads must look like.
            /// </summary>
            [DataMember(Order=1)]
            public int ID {
                get {
                    return this._ID;
                }
                set {
                    // int.Equals compares values, so the guard only skips rewriting an identical
                    // number; the result matches a plain assignment.
                    if ((this._ID.Equals(value) != true)) {
                        this._ID = value;
                    }
                }
            }
            
            [DataMember(Order=2)]
            public string Description {
                get {
                    return this._Description;
                }
                set {
                    // String comparison is by content; a null stored value and a null input
                    // compare equal, so null stays null.
                    if ((this._Description != value)) {
                        this._Description = value;
                    }
                }
            }
            
            [DataMember(Order=3)]
            public string DisplayName {
                get {
                    return this._DisplayName;
                }
                set {
                    if ((this._DisplayName != value)) {
                        this._DisplayName = value;
                    }
                }
            }
            
            [DataMember(Order=4)]
            public string FileFormat {
                get {
                    return this._FileFormat;
                }
                set {
                    if ((this._FileFormat != value)) {
                        this._FileFormat = value;
                    }
                }
            }
            
            [DataMember(Order=5)]
            public string FilePath {
                get {
                    return this._FilePath;
                }
                set {
                    if ((this._FilePath != value)) {
                        this._FilePath = value;
                    }
                }
            }
            
            [DataMember(Order=6)]
            public string Location {
                get {
                    return this._Location;
                }
                set {
                    if ((this._Location != value)) {
                        this._Location = value;
                    }
                }
            }
            
            [DataMember(Order=7)]
            public string Mappings {
                get {
                    return this._Mappings;
                }
                set {
                    if ((this._Mappings != value)) {
                        this._Mappings = value;
                    }
                }
            }
            
            [DataMember(Order=8)]
            public string ParameterFormat {
                get {
                    return this._ParameterFormat;
                }
                set {
                    if ((this._ParameterFormat != value)) {
                        this._ParameterFormat = value;
                    }
                }
            }
            
            /// <summary>
            /// PermissionType, ProductId and ToolType are plain ints with no range check, so any
            /// value, including negatives, is stored and serialized.
            /// </summary>
            [DataMember(Order=9)]
            public int PermissionType {
                get {
                    return this._PermissionType;
                }
                set {
                    if ((this._PermissionType.Equals(value) != true)) {
                        this._PermissionType = value;
                    }
                }
            }
            
            [DataMember(Order=10)]
            public int ProductId {
                get {
                    return this._ProductId;
                }
                set {
                    if ((this._ProductId.Equals(value) != true)) {
                        this._ProductId = value;
                    }
                }
            }
            
            [DataMember(Order=11)]
            public int ToolType {
                get {
                    return this._ToolType;
                }
                set {
                    if ((this._ToolType.Equals(value) != true)) {
                        this._ToolType = value;
                    }
                }
            }
            
            /// <summary>
            /// WriteToFile is a byte, not a bool, so values from 0 to 255 round-trip and code
            /// reading it must not assume only 0 and 1.
            /// </summary>
            [DataMember(Order=12)]
            public byte WriteToFile {
                get {
                    return this._WriteToFile;
                }
                set {
                    if ((this._WriteToFile.Equals(value) != true)) {
                        this._WriteToFile = value;
                    }
                }
            }
            
            /// <summary>
            /// DisableTool, by contrast, is a true bool and stays false on new instances and on
            /// deserialized ones whose payload lacks the element.
            /// </summary>
            [DataMember(Order=13)]
            public bool DisableTool {
                get {
                    return this._DisableTool;
                }
                set {
                    if ((this._DisableTool.Equals(value) != true)) {
                        this._DisableTool = value;
                    }
                }
            }
            
            /// <summary>
            /// ProductName is a separate string from ProductId; nothing here keeps the two
            /// consistent.
            /// </summary>
            [DataMember(Order=14)]
            public string ProductName {
                get {
                    return this._ProductName;
                }
                set {
                    if ((this._ProductName != value)) {
                        this._ProductName = value;
                    }
                }
            }
            
            [DataMember(Order=15)]
            public string ShortName {
                get {
                    return this._ShortName;
                }
                set {
                    if ((this._ShortName != value)) {
                        this._ShortName = value;
                    }
                }
            }
            
			/// <summary>
			/// Runs before any member value is assigned on both paths, so defaults set here are
			/// overwritten by caller or payload values.
			/// </summary>
			private void Initialize() {
			}
        }    
   
}
