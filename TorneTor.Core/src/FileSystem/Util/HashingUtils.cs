/*
 * Computes a file's SHA-1 as an uppercase hex string. A retry wrapper repeats the calculation
 * after IOExceptions, up to three attempts one second apart, and returns null once all three fail.
 */
using TorneTor.Utils;
using log4net;

namespace TorneTor.FileSystem.Util
{
    public class HashingUtils : IHashingUtils
    {
        private const int SHA_CALC_REATTEMPTS_MAX = 3;

        private const int SHA_CALC_DELAY_MS = 1000;
        
        private readonly ILog _logger = log4net.LogManager.GetLogger(typeof(HashingUtils));

        public async Task<string> CalculateSha1HashAsync(string filePath, CancellationToken cToken)
        {
            cToken.ThrowIfCancellationRequested();
            using System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
            // The sharing flags let other processes write or delete the file while it is hashed;
            // both the hasher and the stream are disposed when the method exits.
            await using FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            try
            {
                var hashBytes = await sha1.ComputeHashAsync(fileStream, cToken);
                // BitConverter gives uppercase pairs like A1-B2-…; removing the dashes leaves 40
                // hex characters for the 20-byte digest.
                return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
            }
            catch (ObjectDisposedException e)
            {
                // A stream disposed mid-read is reported as cancellation, tied to cToken.
                throw new OperationCanceledException("Calculating hash was canceled", e, cToken);
            }
        }

        public async Task<string> CalculateSha1HashWithRetryAsync(string filePath, CancellationToken cToken)
        {
            int currentReattempts = 0;
            // Only IOException is retried; cancellation and other errors propagate. The delay also
            // follows the third failure, so null is returned about one second after the last
            // attempt.
            while (currentReattempts < SHA_CALC_REATTEMPTS_MAX)
            {
                try
                {
                    return await CalculateSha1HashAsync(filePath, cToken);
                }
                catch (IOException)
                {
                    _logger.Warn($"Failed to calculate checksum on '{Obfuscator.Path(filePath)}' (Attempt {currentReattempts + 1}/{SHA_CALC_REATTEMPTS_MAX}). Retrying...");
                    await Task.Delay(SHA_CALC_DELAY_MS, cToken);
                }
                currentReattempts++;
            }
            return null;
        }
    }
}
