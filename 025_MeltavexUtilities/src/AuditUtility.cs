/*
 * Compares and describes objects of type T through their public properties marked with
 * DataMemberAttribute, producing readable change logs and a changed flag. All three methods read
 * the same property list, which the DataProperties getter builds by reflection on first use and
 * keeps in a static field for each closed type T. Values are compared with object.Equals, so value
 * types and types overriding Equals compare by content, and other types compare by reference.
 */
namespace Meltavex.Utilities
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Text;

    public class AuditUtility<T> where T : class
    {
        /// <summary>
        /// Filled lazily by DataProperties; because it is static in a generic class,
        /// AuditUtility&lt;A&gt; and AuditUtility&lt;B&gt; each hold their own array.
        /// </summary>
        protected static PropertyInfo[] _dataProperties;

        public static PropertyInfo[] DataProperties
        {
            get
            {
                if (AuditUtility<T>._dataProperties == null)
                {
                    Type dataMemberAttributeType = typeof(DataMemberAttribute);
                    AuditUtility<T>._dataProperties = typeof(T).GetProperties().Where(c => Attribute.IsDefined(c, dataMemberAttributeType)).ToArray();
                }

                return AuditUtility<T>._dataProperties;
            }
        }

        public static string GenerateUpdateLog(T existing, T updated)
        {
            if (existing == null)
            {
                throw new ArgumentNullException("existing");
            }

            if (updated == null)
            {
                throw new ArgumentNullException("updated");
            }

            StringBuilder sb = new StringBuilder();
            // A property counts as unchanged when both values are null, or when both are non-null
            // and Equals. A change from "A" to "B" on Name appends "Name <A> changed to <B>. ",
            // and a null side prints as empty brackets.
            foreach (PropertyInfo propertyInfo in AuditUtility<T>.DataProperties)
            {
                object existingValue = propertyInfo.GetValue(existing, null);
                object updatedValue = propertyInfo.GetValue(updated, null);

                // Ignore if both are null
                if (existingValue == null && updatedValue == null)
                {
                    continue;
                }

                // Compare values
                if (existingValue != null && updatedValue != null && existingValue.Equals(updatedValue))
                {
                    continue;
                }

                // Log
                sb.AppendFormat("{0} <{1}> changed to <{2}>. ", propertyInfo.Name, existingValue, updatedValue);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lists every non-null value except empty strings, for example "Name &lt;A&gt;, Age
        /// &lt;3&gt;, " with a trailing comma and space; the result is empty if no property
        /// qualifies.
        /// </summary>
        public static string GenerateUpdateLog(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            StringBuilder sb = new StringBuilder();
            foreach (PropertyInfo propertyInfo in AuditUtility<T>.DataProperties)
            {
                object itemValue = propertyInfo.GetValue(item, null);
                if (itemValue == null)
                {
                    continue;
                }

                if (itemValue is string && (itemValue as string).Length == 0)
                {
                    continue;
                }

                sb.AppendFormat("{0} <{1}>, ", propertyInfo.Name, itemValue);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same rule as the two-object GenerateUpdateLog and stops at the first differing
        /// property, so it returns true exactly when that log would be non-empty.
        /// </summary>
        public static bool HasBeenUpdated(T existing, T updated)
        {
            if (existing == null)
            {
                throw new ArgumentNullException("existing");
            }

            if (updated == null)
            {
                throw new ArgumentNullException("updated");
            }

            foreach (PropertyInfo propertyInfo in AuditUtility<T>.DataProperties)
            {
                object existingValue = propertyInfo.GetValue(existing, null);
                object updatedValue = propertyInfo.GetValue(updated, null);

                // Ignore if both are null
                if (existingValue == null && updatedValue == null)
                {
                    continue;
                }

                // Compare values
                if (existingValue != null && updatedValue != null && existingValue.Equals(updatedValue))
                {
                    continue;
                }

                // Property has been changed
                return true;
            }

            return false;
        }
    }
}
