using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Rest.Wrapper
{
    /// <summary>
    /// A stream that reads and writes no faster than its rate limit. The limit (bytes per second)
    /// is shared by the active streams of the same kind, and is read again on every call, so a
    /// changed limit applies at once. A limit of zero or less does not throttle.
    /// </summary>
    public abstract class ThrottledStream : Stream
    {
        protected const int KB_TO_BYTE = 1024;

        private readonly Stream _baseStream;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private long _bytesTransferred;

        protected ThrottledStream(Stream baseStream)
        {
            _baseStream = baseStream;
        }

        protected abstract int GetActiveTasksCount();

        protected abstract int GetRateLimitBps();

        public override bool CanRead => _baseStream.CanRead;

        public override bool CanSeek => _baseStream.CanSeek;

        public override bool CanWrite => _baseStream.CanWrite;

        public override long Length => _baseStream.Length;

        public override long Position
        {
            get => _baseStream.Position;
            set => _baseStream.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _baseStream.Read(buffer, offset, LimitCount(count));
            Thread.Sleep(GetDelay(read));
            return read;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            int read = await _baseStream.ReadAsync(buffer[..LimitCount(buffer.Length)], cancellationToken);
            await Task.Delay(GetDelay(read), cancellationToken);
            return read;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int chunk = LimitCount(count);
                _baseStream.Write(buffer, offset, chunk);
                Thread.Sleep(GetDelay(chunk));
                offset += chunk;
                count -= chunk;
            }
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (buffer.Length > 0)
            {
                int chunk = LimitCount(buffer.Length);
                await _baseStream.WriteAsync(buffer[..chunk], cancellationToken);
                await Task.Delay(GetDelay(chunk), cancellationToken);
                buffer = buffer[chunk..];
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public override void Flush()
        {
            _baseStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _baseStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _baseStream.SetLength(value);
        }

        public override void Close()
        {
            _baseStream.Close();
            base.Close();
        }

        private int GetStreamRate()
        {
            return GetRateLimitBps() / Math.Max(1, GetActiveTasksCount());
        }

        /// <summary>
        /// At most one second's worth per call, so the pauses stay short.
        /// </summary>
        private int LimitCount(int count)
        {
            int rate = GetStreamRate();
            return rate > 0 ? Math.Min(count, rate) : count;
        }

        /// <summary>
        /// How long to wait so that the bytes moved so far took at least as long as the rate allows.
        /// </summary>
        private TimeSpan GetDelay(int bytes)
        {
            _bytesTransferred += bytes;
            int rate = GetStreamRate();
            if (rate <= 0)
            {
                return TimeSpan.Zero;
            }

            TimeSpan delay = TimeSpan.FromSeconds((double)_bytesTransferred / rate) - _stopwatch.Elapsed;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }
    }
}
