/*
 * Serializes objects to and from JSON text, bytes and streams with Newtonsoft.Json, under the
 * contract that SerializationExtensions delegates to. One settings object is shared by every
 * method: Stream members go through StreamConverter as base64 strings, and null members are left
 * out. Serialize wraps the JSON in an envelope holding the runtime type's assembly-qualified name,
 * which lets Deserialize rebuild the object without a type argument. The generic methods write
 * bare JSON, so the caller must supply the type when reading it back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

public interface IInternalBinarySerializer
{
    byte[] Serialize(object o);
    object Deserialize(byte[] data);
    string BinarySerialize<T>(T objectToWrite);
    Stream ToStream<T>(T objectToCovert);
    T BinaryDeserialize<T>(string data);
    T BinaryDeserialize<T>(byte[] data);
    T BinaryDeserialize<T>(Stream stream);
    T DeepCopy<T>(T startObject);
}

namespace Meltavex.Utilities.Extensions
{
    public class JsonBinarySerializer : IInternalBinarySerializer
    {
        private JsonSerializerSettings JsonSettings { get; }

        /// <summary>
        /// Instantiates a <see cref="JsonBinarySerializer"/> object.
        /// </summary>
        public JsonBinarySerializer()
        {
            JsonSettings = new JsonSerializerSettings();
            JsonSettings.Converters.Add(new StreamConverter());
            // With nulls omitted, a member that was null is absent from the JSON, so after reading
            // it keeps whatever value the new object's constructor gives it.
            JsonSettings.NullValueHandling = NullValueHandling.Ignore;
        }

        public T BinaryDeserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data, JsonSettings);
        }

        public T BinaryDeserialize<T>(byte[] data)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data), JsonSettings);
        }

        public T BinaryDeserialize<T>(Stream stream)
        {
            // StreamToBytes rewinds a seekable stream first, so the whole stream is read whatever
            // its current position.
            var bytes = stream.StreamToBytes();
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes), JsonSettings);
        }

        public string BinarySerialize<T>(T objectToWrite)
        {
            return JsonConvert.SerializeObject(objectToWrite, JsonSettings);
        }

        /// <summary>
        /// A copy is made by a JSON round trip, so only members Newtonsoft.Json writes and reads
        /// are carried over.
        /// </summary>
        public T DeepCopy<T>(T startObject)
        {
            var json = JsonConvert.SerializeObject(startObject, JsonSettings);
            return JsonConvert.DeserializeObject<T>(json, JsonSettings);
        }

        public object Deserialize(byte[] data)
        {
            // Mirrors Serialize, where null becomes an empty array, so null and empty input both
            // give back null.
            if (data == null || data.Length == 0)
            {
                return null;
            }

            var jsonData = JsonConvert.DeserializeObject<JsonData>(Encoding.UTF8.GetString(data), JsonSettings);

            // Type.GetType resolves the name stored by Serialize, so the type's assembly must be
            // loadable at this point.
            var type = Type.GetType(jsonData.AssemblyQualifiedName);

            return JsonConvert.DeserializeObject(jsonData.SerializedData, type, JsonSettings);
        }

        public byte[] Serialize(object o)
        {
            if (o == null)
            {
                return Array.Empty<byte>();
            }

            var type = o.GetType();

            var outputJson = new JsonData()
            {
                AssemblyQualifiedName = type.AssemblyQualifiedName,
                SerializedData = JsonConvert.SerializeObject(o, JsonSettings)
            };

            // The payload JSON is stored as a string inside the envelope JSON, so it is encoded
            // twice before UTF-8 conversion.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(outputJson, JsonSettings));
        }

        public Stream ToStream<T>(T objectToCovert)
        {
            var data = JsonConvert.SerializeObject(objectToCovert, JsonSettings);
            // The new MemoryStream starts at position 0, ready for reading.
            return new MemoryStream(Encoding.UTF8.GetBytes(data));
        }

        private class JsonData
        {
            public string AssemblyQualifiedName { get; set; }
            public string SerializedData { get; set; }
        }
    }
}
