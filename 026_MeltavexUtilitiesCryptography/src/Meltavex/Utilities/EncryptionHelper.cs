/*
 * Checks whether data starts with the byte sequence in EncryptionHeader.EncryptionIdentifier. The
 * data can come as a seekable stream, a base64 string, a stream passed by reference or an array of
 * leading bytes. The string and ref overloads wrap a stream in a peekable stream and compare its
 * PeekedBytes. The ref overload hands that wrapper back to the caller.
 */
using System;
using System.IO;
using System.Linq;
using Meltavex.IO.Streams;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.Utilities
{
    public class EncryptionHelper
    {
        [Obsolete("This method depends on the stream being a seekable stream and can fail and runtime, there for it shouldn't be used. Consider using a PeekableStream and checking using the PeekedBytes.")]
        public static bool IsEncrypted(Stream stream)
        {
            // Rewinding first makes the check read from the start of the stream, wherever the
            // caller left it.
            stream.Position = 0;

            var headerLength = EncryptionHeader.EncryptionIdentifier.Length;
            var streamStart = new byte[headerLength];
            var attemptedBytes = stream.Read(streamStart, 0, headerLength);

            // reset the stream position for subsequent reads
            stream.Position = 0;

            // A short read returns false, for example a two-byte stream checked against a longer
            // identifier.
            if (attemptedBytes >= headerLength && EncryptionHeader.EncryptionIdentifier.SequenceEqual(streamStart))
            {
                return true;
            }

            return false;
        }

        public static bool IsEncrypted(string data)
        {
            byte[] byteData;

            try
            {
                byteData = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                // Input that is not base64 counts as not encrypted rather than raising an error.
                return false;
            }

            using (var stream = new MemoryStream(byteData))
            {
                var test = stream.ToPeekableStream(EncryptionHeader.EncryptionIdentifier.Length);
                return EncryptionHeader.EncryptionIdentifier.SequenceEqual(test.PeekedBytes);
            }
        }

        public static bool IsEncrypted(ref Stream stream)
        {
            var s = stream.ToPeekableStream(EncryptionHeader.EncryptionIdentifier.Length);
            // The caller's variable now points at the wrapper, so the caller's later reads go
            // through the stream that holds the peeked bytes.
            stream = s;
            return EncryptionHeader.EncryptionIdentifier.SequenceEqual(s.PeekedBytes);
        }

        public static bool IsEncrypted(byte[] leadingBytes)
        {
            var headerLength = EncryptionHeader.EncryptionIdentifier.Length;
            // Input shorter than the identifier cannot match, and returning here keeps the copy
            // loop from indexing past its end.
            if (leadingBytes.Length < headerLength)
            {
                return false;
            }

            var streamStart = new byte[headerLength];
            for (int i = 0; i < streamStart.Length; i++)
            {
                streamStart[i] = leadingBytes[i];
            }

            return EncryptionHeader.EncryptionIdentifier.SequenceEqual(streamStart);
        }
    }
}
