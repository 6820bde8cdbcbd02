/*
 * Turns streams into byte arrays and byte arrays into memory streams, and copies one stream into
 * another while computing an MD5 checksum of the bytes that pass through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Meltavex.Utilities.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Returns null for a null stream. A seekable stream is rewound, so its full contents are
        /// returned whatever its position; a non-seekable one is read from where it stands.
        /// </summary>
        public static byte[] StreamToBytes(this Stream stream)
        {
            byte[] bytes = null;
            using (var ms = new MemoryStream())
            {
                if (stream != null)
                {
                    if (stream.CanSeek)
                    {
                        stream.Position = 0;
                    }
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }
            return bytes;
        }

        public static MemoryStream ToMemoryStream(this byte[] data) => new MemoryStream(data);

        public static byte[] CopyToGetChecksum(this Stream source, Stream destination) => CopyToGetChecksum(source, destination, 4096);
        public static byte[] CopyToGetChecksum(this Stream source, Stream destination, int bufferSize)
        {
            byte[] checksum;
            using (var md5 = MD5.Create())
            {
                // Rewinding makes the checksum cover the whole source, not just what remains past
                // the current position.
                if (source.CanSeek)
                {
                    source.Position = 0;
                }
                // The MD5 hash is updated as BufferedStream pulls bytes through the CryptoStream.
                // Disposing the CryptoStream also closes source.
                using (CryptoStream csDestination = new CryptoStream(source, md5, CryptoStreamMode.Read))
                using (BufferedStream bs = new BufferedStream(csDestination, bufferSize))
                {
                    bs.CopyTo(destination);
                }
                // This is read only after the streams close, when all the data has passed through
                // and the hash is final.
                checksum = md5.Hash;
            }
            // The destination is rewound so the caller can read the copied data at once.
            if (destination.CanSeek)
            {
                destination.Position = 0;
            }
            return checksum;
        }
    }
}
