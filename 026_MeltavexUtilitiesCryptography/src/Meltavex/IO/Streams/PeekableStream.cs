using System;
using System.IO;
using System.Threading.Tasks;

namespace Meltavex.IO.Streams
{
    /// <summary>
    /// Read-only stream that reads the first bytes of another stream ahead, so that callers can
    /// look at them (<see cref="PeekedBytes"/>) without seeking, and then replays them before the
    /// rest of that stream. Disposing it disposes the wrapped stream.
    /// </summary>
    public class PeekableStream : ConcatenatedStream
    {
        private readonly byte[] _peekedBytes;

        private PeekableStream(Stream source, byte[] peekedBytes)
            : base(new MemoryStream(peekedBytes, false), source)
        {
            _peekedBytes = peekedBytes;
        }

        /// <summary>
        /// The first bytes of the wrapped stream: as many as asked for, or fewer when it ends first.
        /// </summary>
        public byte[] PeekedBytes => _peekedBytes;

        public static PeekableStream Create(Stream source, int peekSize)
        {
            var buffer = new byte[peekSize];
            int count = 0, read;
            while (count < peekSize && (read = source.Read(buffer, count, peekSize - count)) > 0)
                count += read;
            return new PeekableStream(source, Shorten(buffer, count));
        }

        public static async Task<PeekableStream> CreateAsync(Stream source, int peekSize)
        {
            var buffer = new byte[peekSize];
            int count = 0, read;
            while (count < peekSize && (read = await source.ReadAsync(buffer, count, peekSize - count).ConfigureAwait(false)) > 0)
                count += read;
            return new PeekableStream(source, Shorten(buffer, count));
        }

        private static byte[] Shorten(byte[] buffer, int count)
        {
            if (count == buffer.Length)
                return buffer;
            var bytes = new byte[count];
            Buffer.BlockCopy(buffer, 0, bytes, 0, count);
            return bytes;
        }
    }

    public static class PeekableStreamExtensions
    {
        /// <summary>
        /// Wraps the stream in a <see cref="PeekableStream"/> that has read its first peekSize bytes.
        /// </summary>
        public static PeekableStream ToPeekableStream(this Stream stream, int peekSize)
        {
            return PeekableStream.Create(stream, peekSize);
        }
    }
}
