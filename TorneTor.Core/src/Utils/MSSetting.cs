namespace TorneTor.Utils
{
    /// <summary>
    /// Links which are opened using Process.Start
    /// </summary>
    public static class MSSetting
    {
        /// <summary>
        /// These Windows URI schemes are opened through Process.Start.
        /// </summary>
        public const string STORAGE_SENSE_POLICIES_URI = "ms-settings:storagepolicies";
        public const string ACTION_CENTER_URI = "ms-actioncenter:";
    }
}
