/*
 * Describes an encrypted payload's parameters and frames them as a binary preamble followed by a
 * JSON header. GetPreambleAndHeader writes the identifier bytes, a zero format byte, a separator,
 * the JSON length, another separator and the UTF-8 JSON. GetHeader reads the same layout back from
 * a stream, leaving the stream positioned at the first byte after the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Meltavex.Utilities.Cryptography
{
    public class EncryptionHeader
    {
        /// <summary>
        /// Its last byte is the same 0x1D value as FieldSeparator.
        /// </summary>
        public static readonly byte[] EncryptionIdentifier = new byte[] { (byte)'N', (byte)'R', (byte)'E', (byte)'\u001d' };
        internal static readonly byte FieldSeparator = 0x1D;
        /// <summary>
        /// Static and mutable; each new header copies whatever value it holds at construction time.
        /// </summary>
        public static int DefaultVersion = 1;

        public EncryptionHeader()
        {
            this.Version = DefaultVersion;
        }

        /// <summary>
        /// Short JSON names keep the header small; Salt and KeyInfo have no attribute and are
        /// written under their property names.
        /// </summary>
        [JsonProperty("V")]
        public int Version { get; set; }
        public byte[] Salt { get; set; }
        [JsonProperty("CV")]
        public byte[] CheckValue { get; set; }
        [JsonProperty("UseCert")]
        public bool IsCertificateBased { get; set; }

        public CryptoKeyInfo[] KeyInfo { get; set; }

        [JsonProperty("Alg")]
        public string Algorithm { get; set; }
        [JsonProperty("CkAlg")]
        public string CheckAlgorithm { get; set; }
        [JsonProperty("CkSz")]
        public int CheckSize { get; set; }

        public byte[] GetPreambleAndHeader()
        {
            var bytes = new List<byte>();

            bytes.AddRange(EncryptionIdentifier);
            // The zero is the format byte that GetHeader requires; any other value there is
            // rejected.
            bytes.AddRange(new byte[] { 0, FieldSeparator });

            var headerBytes = Encoding.UTF8.GetBytes(this.ToJson());
            // Four bytes in the machine's byte order. Example: a 100-byte JSON header gives 4 + 2
            // + 4 + 1 + 100 = 111 bytes in all.
            bytes.AddRange(BitConverter.GetBytes(headerBytes.Length));

            bytes.Add(FieldSeparator);

            bytes.AddRange(headerBytes);
            return bytes.ToArray();
        }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static EncryptionHeader FromJson(string text)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<EncryptionHeader>(text);
        }

        public static EncryptionHeader GetHeader(System.IO.Stream sourceStream)
        {
            var buffer = new byte[1024];

            var bytesRead = 0;
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until all
            // four identifier bytes arrive and throws if the stream ends first.
            while (bytesRead < EncryptionIdentifier.Length)
            {
                var bytesThisRead = sourceStream.Read(buffer, bytesRead, EncryptionIdentifier.Length - bytesRead);
                if (bytesThisRead == 0)
                    throw new System.IO.EndOfStreamException("Premature end of stream encountered while reading encryption identifier.");

                bytesRead += bytesThisRead;
            }

            // ReadByte returns -1 at end of stream, which also fails this check.
            var octet = sourceStream.ReadByte();

            if (octet != 0)
                throw new NotSupportedException("This version only understands header formats less than one.");

            //Don't care about this byte. It is unused.
            octet = sourceStream.ReadByte();


            //Get the length of the header.
            var lengthInLength = 4;

            bytesRead = 0;
            while (bytesRead < lengthInLength) //reading the length which will be an int.
            {
                var bytesThisRead = sourceStream.Read(buffer, bytesRead, lengthInLength - bytesRead);
                if (bytesThisRead == 0)
                    throw new System.IO.EndOfStreamException("Premature end of stream encountered while reading encryption identifier.");

                bytesRead += bytesThisRead;
            }

            var length = (int)BitConverter.ToInt16(buffer, 0);

            //Field Seperator.
            octet = sourceStream.ReadByte();

            // The buffer is sized to the declared length and the loop reads until that many bytes
            // have arrived; a length of zero skips the loop and passes an empty string to
            // FromJson.
            buffer = new byte[length];
            bytesRead = 0;

            while (length > 0)
            {
                var bytesThisRead = sourceStream.Read(buffer, bytesRead, length);
                if (bytesThisRead == 0)
                    throw new System.IO.EndOfStreamException("Premature end of stream encountered while reading encryption header.");

                bytesRead += bytesThisRead;
                length -= bytesThisRead;
            }

            return EncryptionHeader.FromJson(Encoding.UTF8.GetString(buffer));
        }
    }
}
