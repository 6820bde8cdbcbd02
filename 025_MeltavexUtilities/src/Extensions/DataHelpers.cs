/*
 * Provides reflection helpers: ExtractData forwards to ObjOps to copy same-named properties, and
 * PublicInstancePropertiesEqual compares two objects property by property.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Meltavex.Utilities.Extensions {
    public static class DataHelpers {
        public static void ExtractData(this object to, object from) {
            ObjOps.ExtractData(to, from);
        }

        public static bool PublicInstancePropertiesEqual<T>(T self, T to, params string[] ignore) where T : class {
            if (self != null && to != null) {
                Type type = typeof(T);
                List<string> ignoreList = new List<string>(ignore);
                // Uses typeof(T), not the runtime type, so properties that exist only on a derived
                // class are not compared.
                foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                    if (!ignoreList.Contains(pi.Name)) {
                            object selfValue = type.GetProperty(pi.Name).GetValue(self, null);
                            object toValue = type.GetProperty(pi.Name).GetValue(to, null); 

                            // On object, != is a reference comparison, so boxed values such as 5
                            // and 5 fall through to Equals, which returns true. A null left value
                            // with a non-null right value returns false.
                            if (selfValue != toValue) {
                                if (selfValue == null || !selfValue.Equals(toValue)) {
                                    return false;
                                }
                            }
                    }
                }
                return true;
            }
            // If either side is null, the two count as equal only when both are null.
            return self == to;
        }
    }
}
