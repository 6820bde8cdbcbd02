/*
 * Copies property values between objects of possibly different types by matching public property
 * names. The filtered property list for each type is cached in a static dictionary guarded by
 * lock_. The class also offers binary and XML serialization helpers that work on byte arrays and
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

class ObjOps {
    
    #region Properties
    /// <summary>
    /// Guards every read and write of dictElements, because Dictionary is not safe for concurrent
    /// mutation.
    /// </summary>
    static Object lock_ = new object();
    /// <summary>
    /// Keyed by Type.FullName, so two types with the same short name in different
    /// namespaces keep separate entries.
    /// </summary>
    static Dictionary<string, PropertyInfo[]> dictElements = new Dictionary<string, PropertyInfo[]>();
    #endregion Properties

    #region ExtractData
    public static void ExtractData<T, T1>(T to, T1 from) where T: class where T1 : class {
        ExtractData<T,T1>(to, from, (List<string>)null);
    }
    /// <summary>
    /// Silently does nothing when either object is null. Exclusions are matched against source
    /// property names.
    /// </summary>
    public static void ExtractData<T, T1>(T to, T1 from, List<string> exclusions) where T : class where T1 : class {
        if (from == null || to == null) return;

        if (exclusions == null)
            exclusions = new List<string>();

        //--------------------------------------------------
        AddTypeToStaticLists(from.GetType());
        // Registering both types must come before the dictionary lookups below, which index by
        // FullName and would throw KeyNotFoundException for an unregistered type.
        AddTypeToStaticLists(to.GetType());

        PropertyInfo[] fromInfo;
        lock (lock_){
            fromInfo = Array.FindAll<PropertyInfo>(dictElements[from.GetType().FullName], p => !exclusions.Contains(p.Name));
        }

        // Each property is copied on its own. The bool result is ignored, so properties that
        // cannot be copied are skipped without error.
        foreach (PropertyInfo PinfoFrom in fromInfo) {
            ExtractData<T, T1>(to, from, PinfoFrom);
        }
    }
    static bool ExtractData<T, T1>(T to, T1 from, PropertyInfo propFrom) where T : class where T1 : class {
        object val = propFrom.GetValue(from, null);
        PropertyInfo[] toInfo;
        lock (lock_){
            toInfo = dictElements[to.GetType().FullName];
        }
        // The match is by exact, case-sensitive name. The property type is checked separately
        // below.
        PropertyInfo propTo = Array.Find(toInfo, b => { return b.Name == propFrom.Name; });
        if (propTo != null) {
            if (!propTo.CanWrite) return false;
            // When the types are identical, the value is assigned as is, including null.
            if (propFrom.PropertyType == propTo.PropertyType) {            
                propTo.SetValue(to, val, null);
                return true;
            }
            //If the propFrom is a NullableType then user gets the Underlying type and compares against propto
            if (propFrom.PropertyType.IsGenericType && propFrom.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)) {
                Type underlyingType = propFrom.PropertyType.GetGenericArguments()[0];
                if (underlyingType == propTo.PropertyType) {
                    // A Nullable source feeds a plain target. For example, an int? holding null
                    // writes 0 to an int target, because Activator.CreateInstance(typeof(int))
                    // yields the default value.
                    propTo.SetValue(to, val == null ? Activator.CreateInstance(underlyingType) : val, null);
                    return true;
                }
            //If propto is nullable check against proFrom
            } else if (propTo.PropertyType.IsGenericType && propTo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)
                && propTo.PropertyType.GetGenericArguments()[0] == propFrom.PropertyType) {
                // A plain source feeds a Nullable target. For example, an int value is assigned
                // directly to an int? property.
                propTo.SetValue(to, val, null);
                return true;
            }
        }
        // Returns false when there is no same-named target, the target is read-only, or the types
        // do not fit any case above, such as an int source and a long target.
        return false;
    }
    #endregion ExtractData

    #region Void Methods
    static void AddTypeToStaticLists(Type Ttype) {
        lock (lock_) {
            // The property list is computed once per type name and reused on every later call.
            if (!dictElements.ContainsKey(Ttype.FullName)) {
                // Keeps only properties whose type is a value type, an enum, or a type in the
                // System namespace, such as string or DateTime. Properties of other class types
                // are never copied.
                PropertyInfo[] props = Array.FindAll<PropertyInfo>(Ttype.GetProperties(BindingFlags.Public | BindingFlags.Instance), p => (p.PropertyType.IsValueType || p.PropertyType.IsEnum || p.PropertyType.Namespace == "System") && p.PropertyType.Name != "System.Object");
                dictElements.Add(Ttype.FullName, props);
            }
        }        
    }
    #endregion Void Methods

    #region Serialization

    public static T CreateCopyViaSerialization<T>(T Original) where T : class {
        // Only the runtime type's Serializable flag is checked. A null or non-serializable input
        // returns null.
        if (Original != null && Original.GetType().IsSerializable) {
            BinaryFormatter serializer = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream()) {
                serializer.Serialize(stream, Original);
                stream.Flush();
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }
        return default(T);
    }
    

        #region  Xml Serialization

        public static byte[] SerializeToByteArray<T>(T objectToSerialize) where T : class {
            byte[] serialized = null;
            if (objectToSerialize != null) {
                using (MemoryStream stream = new MemoryStream()) {
                    // Uses the runtime type, so a derived instance passed as a base T serializes
                    // with its own members.
                    XmlSerializer serializer = new XmlSerializer(objectToSerialize.GetType());
                    serializer.Serialize(stream, objectToSerialize);
                    serialized = stream.ToArray();
                }
            }
            return serialized;
        }



        public static string SerializeToString<T>(T objectToSerialize) where T : class {
            string serialized = null;
            if (objectToSerialize != null) { 
                // Unlike SerializeToByteArray, this uses the declared T rather than the runtime
                // type.
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // These settings produce a single-line XML fragment with no declaration.
                var settings = new System.Xml.XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                settings.Indent = false;
                settings.NewLineHandling = System.Xml.NewLineHandling.None;
                settings.NewLineOnAttributes = false;
                using (var xmlwriter = System.Xml.XmlWriter.Create(sb, settings)) { 
                    serializer.Serialize(xmlwriter, objectToSerialize);
                }
                return sb.ToString();
            }
            return serialized;
        }

        /// <summary>
        /// data must be a byte[] for the cast to succeed. objectToFill only supplies the type, is
        /// not itself filled, and must be non-null whenever data is. Null data returns null.
        /// </summary>
        public static T DesrializeFromByteArray<T>(object data, T objectToFill) where T : class {
            T returnobject;
            returnobject = null;
            if (data != null) {
                using (MemoryStream strm = new MemoryStream((byte[])data)) {
                    XmlSerializer ser = new XmlSerializer(objectToFill.GetType());
                    returnobject = (T)ser.Deserialize(strm);
                }
            }
            return returnobject;
        }

        #endregion Xml Serialization



    #endregion Serialization
}
