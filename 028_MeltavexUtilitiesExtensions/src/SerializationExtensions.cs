/*
 * Exposes serialization as extension methods that forward to one replaceable serializer held in
 * Current.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace Meltavex.Utilities.Extensions
{
    public static class SerializationExtensions
    {
        /// <summary>
        /// Starts as the JSON serializer. Assigning another implementation changes every extension
        /// here, and DataHelpers.GetClone as well, since it serializes through these.
        /// </summary>
        public static IInternalBinarySerializer Current { get; set; } = new JsonBinarySerializer();

        /// <summary>
        /// This untyped pair keeps the runtime type with the data, while the generic methods need
        /// the type supplied when reading.
        /// </summary>
        public static byte[] Serialize(this object o) => Current.Serialize(o);

		public static object Deserialize(this byte[] data) => Current.Deserialize(data);

        public static string BinarySerialize<T>(this T objectToWrite) => Current.BinarySerialize(objectToWrite);

        public static Stream ToStream<T>(this T objectToCovert) => Current.ToStream(objectToCovert);

        public static T BinaryDeserialize<T>(this string data) => Current.BinaryDeserialize<T>(data);
        public static T BinaryDeserialize<T>(this byte[] data) => Current.BinaryDeserialize<T>(data);
        public static T BinaryDeserialize<T>(this Stream stream) => Current.BinaryDeserialize<T>(stream);

        public static T DeepCopy<T>(this T startObject) => Current.DeepCopy(startObject);
    }
}
