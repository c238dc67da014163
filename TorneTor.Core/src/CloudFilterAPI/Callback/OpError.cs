using System.Runtime.InteropServices;
using System.Text;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Callback
{
    /// <summary>
    /// Error of a failed cloud-filter operation, reported to the system as a CF_SYNC_STATUS.
    /// </summary>
    public readonly struct OpError
    {
        private readonly OpErrorCodes _code;

        public string ErrorMessage { get; }

        public OpError(string message, OpErrorCodes code)
        {
            ErrorMessage = message;
            _code = code;
        }

        /// <summary>
        /// The status block is the structure followed by the UTF-8 message, which the caller copies
        /// to <see cref="CF_SYNC_STATUS.DescriptionOffset"/>; StructSize covers both.
        /// </summary>
        public CF_SYNC_STATUS ToCFSyncStatus()
        {
            var structSize = (uint)Marshal.SizeOf<CF_SYNC_STATUS>();
            var descriptionLength = string.IsNullOrWhiteSpace(ErrorMessage) ? 0u : (uint)Encoding.UTF8.GetByteCount(ErrorMessage);
            return new CF_SYNC_STATUS
            {
                StructSize = structSize + descriptionLength,
                Code = (uint)_code,
                DescriptionOffset = descriptionLength == 0 ? 0u : structSize,
                DescriptionLength = descriptionLength
            };
        }
    }
}
