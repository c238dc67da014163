/*
 * Wraps transfer streams in rate-limited streams when the settings give a positive download or
 * upload limit, and otherwise returns them unchanged. Each throttled class keeps a static count of
 * its open instances for the ThrottledStream base and reads its limit from the shared settings on
 * every call. Download and upload streams are counted separately.
 */
using System.IO;
using System.Threading;
using TorneTor.Resource.Settings;
using Ninject;

namespace TorneTor.Rest.Wrapper
{
    public class StreamWrapperProvider : IStreamWrapper
    {
        private readonly ISettingsResource _settingsResource;

        [Inject]
        public StreamWrapperProvider(
            ISettingsResource settingsResource)
        {
            _settingsResource = settingsResource;
        }

        public Stream WrapDownloadStream(Stream stream)
        {
            return GetDownloadRatedStream(stream);
        }

        public Stream WrapUploadStream(Stream stream)
        {
            return GetUploadRatedStream(stream);
        }

        /// <summary>
        /// A limit of zero or below means unlimited, so the original stream is returned and is not
        /// counted.
        /// </summary>
        private Stream GetDownloadRatedStream(Stream defaultStream)
        {
            if (_settingsResource.DownloadRateLimit > 0)
            {
                return new ThrottledDownloadStream(defaultStream, _settingsResource);
            }

            return defaultStream;
        }

        private Stream GetUploadRatedStream(Stream defaultStream)
        {
            if (_settingsResource.UploadRateLimit > 0)
            {
                return new ThrottledUploadStream(defaultStream, _settingsResource);
            }

            return defaultStream;
        }
    }

    public class ThrottledDownloadStream : ThrottledStream
    {
        private readonly ISettingsResource _settingsResource;
        /// <summary>
        /// Static, so it is shared by every ThrottledDownloadStream and counts those created but
        /// not yet closed.
        /// </summary>
        private static int _streamCounter;
        /// <summary>
        /// Per-instance flag, 0 until the first Close, so the shared count is decremented once per
        /// stream.
        /// </summary>
        private int _refDecremented;

        public ThrottledDownloadStream(Stream baseStream, ISettingsResource settingsResource) : base(baseStream)
        {
            _settingsResource = settingsResource;

            Interlocked.Increment(ref _streamCounter);
        }

        public override void Close()
        {
            base.Close();

            // Close may run more than once, for example through Dispose and then an explicit
            // Close; the compare-exchange lets only the first call decrement.
            if (Interlocked.CompareExchange(ref _refDecremented, 1, 0) == 0)
            {
                Interlocked.Decrement(ref _streamCounter);
            }
        }

        /// <summary>
        /// Reports the open download streams to the base class, counting this one while it is open.
        /// </summary>
        protected override int GetActiveTasksCount()
        {
            return _streamCounter;
        }

        /// <summary>
        /// The setting is in kilobytes per second and is read on each call, so a changed limit
        /// applies to streams already open.
        /// </summary>
        protected override int GetRateLimitBps()
        {
            return _settingsResource.DownloadRateLimit * KB_TO_BYTE;
        }
    }

    public class ThrottledUploadStream : ThrottledStream
    {
        private readonly ISettingsResource _settingsResource;
        /// <summary>
        /// Counted separately from download streams, so the two directions do not affect each
        /// other's count.
        /// </summary>
        private static int _streamCounter;
        private int _refDecremented;

        public ThrottledUploadStream(Stream baseStream, ISettingsResource settingsResource) : base(baseStream)
        {
            _settingsResource = settingsResource;

            Interlocked.Increment(ref _streamCounter);
        }

        public override void Close()
        {
            base.Close();

            if (Interlocked.CompareExchange(ref _refDecremented, 1, 0) == 0)
            {
                Interlocked.Decrement(ref _streamCounter);
            }
        }

        protected override int GetActiveTasksCount()
        {
            return _streamCounter;
        }

        protected override int GetRateLimitBps()
        {
            // Same conversion as downloads, using the upload setting.
            return _settingsResource.UploadRateLimit * KB_TO_BYTE;
        }
    }
}
