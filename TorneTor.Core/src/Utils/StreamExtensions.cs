namespace TorneTor.Utils
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Copies <paramref name="source"/> into <paramref name="destination"/> in chunks of
        /// <paramref name="bufferSize"/> bytes and reports after each chunk the fraction copied so far
        /// (0.0 to 1.0) of <paramref name="totalLength"/>.
        /// </summary>
        public static async Task CopyToWithProgressAsync(this Stream source, Stream destination, int bufferSize, long totalLength,
            IProgress<double> progress, CancellationToken cToken = default)
        {
            var buffer = new byte[bufferSize];
            long totalBytesCopied = 0;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer.AsMemory(0, bufferSize), cToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cToken);
                totalBytesCopied += bytesRead;
                progress?.Report((double)totalBytesCopied / totalLength);
            }
        }
    }
}
