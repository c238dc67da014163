namespace TorneTor.Utils
{
    /// <summary>
    /// Extension methods for <see cref="System.Threading.CancellationTokenSource"/>.
    /// </summary>
    public static class CancellationTokenSourceExtensions
    {
        /// <summary>
        /// Cleans up the cancellation token by cancelling it if necessary, then disposing it.
        /// </summary>
        /// <param name="tokenSource">The token to clean up</param>
        public static void CleanupSource(this CancellationTokenSource tokenSource)
        {
            // A null source is ignored, so callers can clean up a field that was never assigned.
            if (tokenSource == null)
                return;

            // Cancel if necessary
            if (!tokenSource.IsCancellationRequested)
                tokenSource.Cancel();

            // Clean everything else up
            tokenSource.Dispose();
        }
    }
}
