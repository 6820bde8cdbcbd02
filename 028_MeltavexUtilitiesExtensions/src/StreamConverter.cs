using System;
using System.IO;
using Newtonsoft.Json;

namespace Meltavex.Utilities.Extensions
{
    public class StreamConverter : JsonConverter<Stream>
    {
        /// <summary>
        /// The whole base64 payload is decoded in memory, and the returned stream starts at
        /// position 0.
        /// </summary>
        public override Stream ReadJson(JsonReader reader, Type objectType, Stream existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            //The token in the serialized data
            //tells us what type of object (aka JSON type) to expect.
            if (reader.TokenType != JsonToken.String)
            {
                throw new JsonException("Expected a string token.");
            }

            //Taking the value from the reader,
            //converting it to a string.
            byte[] base64encodedData = Convert.FromBase64String(reader.Value.ToString());

            //Since a stream has been encoded into a base64 String
            //it must take the reverse action
            return new MemoryStream(base64encodedData);
        }

        public override void WriteJson(JsonWriter writer, Stream value, JsonSerializer serializer)
        {
            // This must stay a multiple of 3 so each full chunk encodes with no '=' padding and
            // the chunks join into one valid base64 string: 66000 = 3 × 22000.
            int bufferSize = 66000; // Multiple of 6!

            // Create string builder
            var stringBuilder = new System.Text.StringBuilder();

            var buffer = new byte[bufferSize];
            int bytesRead;
            // Reads from the stream's current position, with no rewind.
            while ((bytesRead = value.Read(buffer, 0, bufferSize)) > 0)
            {
                // Fill the buffer completely so only the final chunk can carry padding
                int more;
                while (bytesRead < bufferSize && (more = value.Read(buffer, bytesRead, bufferSize - bytesRead)) > 0)
                {
                    bytesRead += more;
                }
                // Convert buffer to base64 string
                string base64 = Convert.ToBase64String(buffer, 0, bytesRead);

                // Append to string builder
                stringBuilder.Append(base64);
            }

            // Write json string value
            writer.WriteValue(stringBuilder.ToString());
        }
    }
}
