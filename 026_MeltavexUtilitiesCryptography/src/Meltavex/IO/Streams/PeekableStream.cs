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
    public class PeekableStream : Stream
    {
        private readonly Stream _source;
        private readonly byte[] _peekedBytes;
        private int _replayed;

        private PeekableStream(Stream source, byte[] peekedBytes)
        {
            _source = source;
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

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_replayed < _peekedBytes.Length)
            {
                int n = Math.Min(count, _peekedBytes.Length - _replayed);
                Buffer.BlockCopy(_peekedBytes, _replayed, buffer, offset, n);
                _replayed += n;
                return n;
            }
            return _source.Read(buffer, offset, count);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _source.Dispose();
            base.Dispose(disposing);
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
