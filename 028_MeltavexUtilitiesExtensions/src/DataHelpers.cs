/*
 * Copies values between objects, clones objects through the shared serializer, and compares public
 * properties by value. ExtractData hands off to DataExtractionHelper, which caches each type's
 * simple-typed properties by assembly-qualified name under a lock. It then copies each source
 * property into a writable destination property of the same name whose type matches directly or
 * through Nullable<>. GetClone round-trips through SerializationExtensions, so its result depends
 * on the serializer held in Current.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Meltavex.Utilities.Extensions
{
    public static class DataHelpers
    {
        public static void ExtractData(this object to, object from)
        => DataExtractionHelper.ExtractData(to, from);

        public static T GetClone<T>(T toCopy)
            where T : class
        => DataExtractionHelper.GetClone(toCopy);

        /// <summary>
        /// Properties come from typeof(T), not the runtime types, so members only on a derived type
        /// are not compared. Names in ignore are skipped, and if either argument is null the result
        /// is plain reference equality.
        /// </summary>
        public static bool PublicInstancePropertiesEqual<T>(T self, T to, params string[] ignore)
            where T : class
        {
            if (self != null && to != null)
            {
                var type = typeof(T);
                var ignoreList = new List<string>(ignore);
                foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!ignoreList.Contains(pi.Name))
                    {
                        var selfValue = type.GetProperty(pi.Name).GetValue(self, null);
                        var toValue = type.GetProperty(pi.Name).GetValue(to, null);

                        // Boxed value-type values are never the same reference, so Equals decides
                        // for them. Two nulls pass through the reference check, and a null on only
                        // the self side counts as different.
                        if (selfValue != toValue && (selfValue == null || !selfValue.Equals(toValue)))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            return self == to;
        }
    }

    internal class DataExtractionHelper
    {
        /// <summary>
        /// Guards the shared cache below, since ExtractData can be called from several threads.
        /// </summary>
        private static object _ObjectTypesLock = new object();
        /// <summary>
        /// Maps an assembly-qualified type name to that type's copyable properties, filled once per
        /// type by AddToStore and never cleared.
        /// </summary>
        private static Dictionary<string, PropertyInfo[]> _ObjectTypes
            = new Dictionary<string, PropertyInfo[]>();


        public static void ExtractData<T1, T2>(T1 extractor, T2 extractee)
            where T1 : class
            where T2 : class
        => ExtractData(extractor, extractee, null);

        public static void ExtractData<T1, T2>(T1 to, T2 from, List<string> exclusions)
            where T1 : class
            where T2 : class
        {
            if (from == null || to == null)
                return;

            if (exclusions == null)
            {
                exclusions = new List<string>();
            }

            // Both types must be cached before the dictionary is indexed here and in
            // SetPropertyIfMatch; a missing key would throw KeyNotFoundException.
            AddToStore(from.GetType());
            AddToStore(to.GetType());

            PropertyInfo[] fromObjProps;
            lock (_ObjectTypesLock)
            {
                fromObjProps = Array.FindAll(
                    _ObjectTypes[from.GetType().AssemblyQualifiedName],
                    p => !exclusions.Contains(p.Name)
                    );
            }
            foreach (var prop in fromObjProps)
            {
                SetPropertyIfMatch(to, from, prop);
            }
        }


        /// <summary>
        /// Copies when the types are equal, from Nullable&lt;X&gt; to X, or from X to
        /// Nullable&lt;X&gt;, and returns false in every other case. For example, a null int?
        /// source sets an int target to 0.
        /// </summary>
        private static bool SetPropertyIfMatch<T1, T2>(T1 to, T2 from, PropertyInfo fromProp)
            where T1 : class
            where T2 : class
        {
            var val = fromProp.GetValue(from, null);
            PropertyInfo[] toObjProps;
            lock (_ObjectTypesLock)
            {
                toObjProps = _ObjectTypes[to.GetType().AssemblyQualifiedName];
            }
            // The target property is looked up in the filtered cache, so a same-named target
            // property of a complex type is not found.
            var toProp = Array.Find(toObjProps, t => t.Name == fromProp.Name);
            if (toProp == null)
                return false;
            if (!toProp.CanWrite)
                return false;
            if (fromProp.PropertyType == toProp.PropertyType)
            {
                toProp.SetValue(to, val, null);
                return true;
            }
            else if (fromProp.PropertyType.IsGenericType &&
                fromProp.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                var fromType = fromProp.PropertyType.GetGenericArguments()[0];
                if (fromType == toProp.PropertyType)
                {
                    // For a value type, Activator.CreateInstance yields its default, such as 0 for
                    // int, in place of null.
                    toProp.SetValue(to, val ?? Activator.CreateInstance(fromType), null);
                    return true;
                }
            }
            else if (toProp.PropertyType.IsGenericType &&
                toProp.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                toProp.PropertyType.GetGenericArguments()[0] == fromProp.PropertyType)
            {
                toProp.SetValue(to, val, null);
                return true;
            }
            return false;
        }

        private static void AddToStore(Type type)
        {
            lock (_ObjectTypesLock)
            {
                if (!_ObjectTypes.ContainsKey(type.AssemblyQualifiedName))
                {
                    // Keeps value types, which includes enums and structs such as DateTime, and
                    // types whose namespace is exactly System, such as string, but not object. A
                    // List<int> property is dropped, because its namespace is
                    // System.Collections.Generic.
                    var fromObjProps = Array.FindAll(
                        type.GetProperties(BindingFlags.Public | BindingFlags.Instance),
                        p => (p.PropertyType.IsValueType || p.PropertyType.IsEnum || p.PropertyType.Namespace == "System")
                        && p.PropertyType.FullName != "System.Object");
                    _ObjectTypes.Add(type.AssemblyQualifiedName, fromObjProps);
                }
            }
        }

        /// <summary>
        /// Returns null when toClone is null or its runtime type lacks the serializable flag;
        /// otherwise the copy is a serialize-then-deserialize round trip.
        /// </summary>
        public static T GetClone<T>(T toClone)
            where T : class
        {
            T toRv = null;

            if (toClone != null && toClone.GetType().IsSerializable)
            {
                return SerializationExtensions.BinaryDeserialize<T>(SerializationExtensions.BinarySerialize(toClone));
            }

            return toRv;
        }
    }
}
