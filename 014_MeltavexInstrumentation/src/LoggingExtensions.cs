/*
 * Attaches object state to an exception's Data and reads it back as text. GetPropertiesForObject
 * reads an object's public readable instance properties into a dictionary keyed
 * "Type(n).Property". CreateMeltavexExceptionReport copies those entries into ex.Data as strings
 * and adds a marker key. GetMeltavexExceptionReport renders the string-keyed Data entries only
 * when that marker is present; Logging.LogExceptionReport appends that text to its details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace Meltavex.Instrumentation
    {
    #region Dictionary Extensions
    public static class LoggingExtensions
        {
        /// <summary>
        /// Key of the marker entry in Exception.Data; GetMeltavexExceptionReport looks for this key
        /// before building a report.
        /// </summary>
        public const string MeltavexExceptionReport = "MeltavexExceptionReport";

        /// <summary>
        /// objIndex is shown one-based in the keys, so a Point passed at index 0 gives
        /// "Point(1).X". A null object gives the single entry "Object(1) is null".
        /// </summary>
        public static Dictionary<string, object> GetPropertiesForObject(this object obj, int objIndex = 0)
            {
            var dict = new Dictionary<string, object>();
            if (obj != null)
                {
                // GetProperties also returns indexers; GetValue with no index throws for them, and
                // the catch below records that.
                var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead).ToArray();
                var objectName = obj.GetType().Name;

                foreach (var prop in properties)
                    {
                    try
                        {
                        var value = prop.GetValue(obj, null);
                        // Null values are stored as the text "null", and values whose type is not
                        // serializable are stored as their ToString result.
                        if (value == null)
                            {
                            value = "null";
                            }
                        else if (!value.GetType().IsSerializable)
                            {
                            value = value.ToString();
                            }
                        dict.Add(string.Format("{0}({1}).{2}", objectName, objIndex + 1, prop.Name), value);
                        }
                    catch (Exception e)
                        {
                        // A getter that throws is recorded under a key ending in " Exception while
                        // reading", with the exception's type name as the value, so the remaining
                        // properties are still read.
                        dict.Add(string.Format("{0}({1}).{2} Exception while reading", objectName, objIndex + 1, prop.Name), e.GetType().ToString());
                        }
                    }
                }
            else
                {
                dict.Add(string.Format("Object({0}) is null", objIndex + 1), "null");
                }

            return dict;
            }

        /// <summary>
        /// Copies the objects' properties into ex.Data as strings and then marks the exception with
        /// the MeltavexExceptionReport key.
        /// </summary>
        public static void CreateMeltavexExceptionReport(this Exception ex, params object[] objs)
            {
            if (ex != null)
                {
                bool objsHadProperties = false;
                if (objs != null)
                    {
                    for (var i = 0; i < objs.Length; i++)
                        {
                        // A null entry goes through the extension too and yields its "Object(n) is
                        // null" entry.
                        var objProps = objs[i].GetPropertiesForObject(i);
                        if (objProps.Count > 0)
                            {
                            foreach (var kvp in objProps)
                                {
                                // Values are stored as strings. Data.Add throws on an existing
                                // key, so adding a second report for the same type at the same
                                // position throws.
                                ex.Data.Add(kvp.Key, kvp.Value.ToString());
                                objsHadProperties = true;
                                }
                            }
                        else
                            {
                            // Used for an object with no readable properties. This key uses the
                            // zero-based index, e.g. "item0", unlike the one-based property keys.
                            var key = string.Format("item{0}", i);
                            ex.Data.Add(key, objs[i].ToString());
                            objsHadProperties = true;
                            }
                        }
                    }
                // The marker is set only when something was added, which is what
                // GetMeltavexExceptionReport checks.
                if (objsHadProperties && !ex.Data.Contains(MeltavexExceptionReport))
                    {
                    ex.Data.Add(MeltavexExceptionReport, true);
                    }
                }
            }

        public static bool ContainsMeltavexExceptionReport(this Exception ex)
            {
            // Only checks that the marker key is present; a null exception is not handled here.
            return ex.Data.Contains(MeltavexExceptionReport);
            }

        /// <summary>
        /// Generates a string message from the exception.Data that has been filled by ex.CreateMeltavexExceptionReport(object[])
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetMeltavexExceptionReport(this Exception ex)
            {
            // Returns null for a null exception or for one with no marker.
            string message = null;
            if (ex != null)
                {
                if (!ex.ContainsMeltavexExceptionReport())
                    {
                    return message;
                    }
                StringBuilder sb = new StringBuilder();
                foreach (var key in ex.Data.Keys.OfType<string>())
                    {
                    // Each string key becomes one "key=value;" line, so the output also includes
                    // the marker's own line, "MeltavexExceptionReport=True;".
                    sb.AppendLine(key + "=" + ex.Data[key].ToString() + ";");
                    }
                message = sb.ToString();
                }
            return message;
            }
        }
    #endregion
    }
