using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// A forward-only pass-through stream that feeds every byte read or written into the hash
    /// algorithm. Seeking would break the running hash, so it is refused.
    /// </summary>
    public sealed class HashingStream : Stream
    {
        /// <summary>The target stream</summary>
        private readonly Stream _target;

        /// <summary>Hash algorithm to use</summary>
        private readonly HashAlgorithm _hashAlgorithm;

        /// <summary>Flag indicating whether the inner stream should be disposed.</summary>
        private readonly bool _disposeInnerStream;

        /// <summary>Constructor accepting a source <paramref name="target">target</paramref>, algorithm
        /// type <paramref name="hashAlgorithm"/> and a flag indicating if the inner <paramref name="target">target</paramref>
        /// should be disposed when this stream is disposed.</summary>
        public HashingStream(Stream target, HashAlgorithm hashAlgorithm, bool disposeInnerStream)
        {
            _target = target;
            _hashAlgorithm = hashAlgorithm;
            _disposeInnerStream = disposeInnerStream;
        }

        /// <summary>True if the underlying stream supports reading, false otherwise.</summary>
        public override bool CanRead => _target.CanRead;

        /// <summary>Always false, seeking is not supported.</summary>
        public override bool CanSeek => false;

        /// <summary>True if the underlying stream supports writing, false otherwise.</summary>
        public override bool CanWrite => _target.CanWrite;

        /// <summary>Gets the length of the underlying stream.</summary>
        public override long Length => _target.Length;

        /// <summary>
        /// Gets the position of the underlying stream. Setting it is not supported
        /// and throws <see cref="NotSupportedException"/>.
        /// </summary>
        public override long Position
        {
            get { return _target.Position; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>Disposes the underlying stream if <see cref="_disposeInnerStream"/> is set.</summary>
        public override async ValueTask DisposeAsync()
        {
            // The hash algorithm is disposed only together with the inner stream. Otherwise the
            // caller still owns both.
            if (_disposeInnerStream)
            {
                if (_target != null)
                {
                    await _target.DisposeAsync();
                }

                _hashAlgorithm?.Dispose();
            }

            await base.DisposeAsync();
        }

        /// <summary>Disposes the underlying stream if <see cref="_disposeInnerStream"/> is set.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _disposeInnerStream)
            {
                _target?.Dispose();
                _hashAlgorithm?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>Flushes the target stream.</summary>
        public override void Flush()
        {
            _target.Flush();
        }

        /// <summary>Reads data from the target stream.</summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int ret = _target.Read(buffer, offset, count);

            // A zero-byte read at end of stream adds nothing to the hash.
            if (ret > 0)
            {
                _hashAlgorithm.TransformBlock(buffer, offset, ret, null, 0);
            }

            return ret;
        }

        /// <summary>Seeks the target stream - throws <see cref="NotSupportedException"/>.</summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>Sets the length of the target stream.</summary>
        public override void SetLength(long value)
        {
            _target.SetLength(value);
        }

        /// <summary>Writes data to the target stream.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Bytes are hashed before they are forwarded to the target.
            _hashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
            _target.Write(buffer, offset, count);
        }

        /// <summary>Computes the hash.</summary>
        public byte[] ComputeHash()
        {
            // Finalizes with an empty block. Call this once, after all data has passed through the
            // stream.
            _hashAlgorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return _hashAlgorithm.Hash;
        }
    }
}
