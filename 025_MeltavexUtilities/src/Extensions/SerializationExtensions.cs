/*
 * Wraps BinaryFormatter to turn objects into byte arrays or Base64 strings and back, and to
 * deep-copy an object by writing it to a MemoryStream and reading it straight back. Serialize
 * pairs with Deserialize, and BinarySerialize pairs with BinaryDeserialize. Every object in the
 * graph must be marked serializable, or the formatter throws SerializationException.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Meltavex.Utilities.Extensions {
        public static class SerializationExtensions {
        public static byte[] Serialize(this object o) {
            using(MemoryStream ms = new MemoryStream()) {
                new BinaryFormatter().Serialize(ms, o);
                return ms.ToArray();
            }
        }

        public static object Deserialize(this byte[] data){
            using(var serializationStream = new MemoryStream(data)){
                var desirializer = new BinaryFormatter();
                serializationStream.Seek(0, SeekOrigin.Begin);
                var objectNew = desirializer.Deserialize(serializationStream);
                return objectNew;
            }
        }

        public static string BinarySerialize<T>(this T objectToWrite){
            using (var stream = new MemoryStream()) {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, objectToWrite);
                stream.Position = 0;
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// The input must be Base64 text, or FormatException is thrown. The cast throws
        /// InvalidCastException when the stored object is not a T.
        /// </summary>
        public static T BinaryDeserialize<T>(this string data){
            using(var serializationStream = new MemoryStream(Convert.FromBase64String(data))){
                serializationStream.Seek(0, SeekOrigin.Begin);
                IFormatter formatter = new BinaryFormatter();
                return (T)formatter.Deserialize(serializationStream);
            }
        }

        /// <summary>
        /// The whole reachable object graph is copied, so the copy shares no references with
        /// startObject.
        /// </summary>
        public static T DeepCopy<T>(this T startObject){
            using(var m = new MemoryStream()){
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(m, startObject);
                m.Position = 0;
                return (T)formatter.Deserialize(m);
            }
        }
    }
}
