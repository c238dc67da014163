/*
 * Declares asynchronous SHA-1 hashing of a file into a string, with and without retries.
 */
namespace TorneTor.FileSystem.Util;

public interface IHashingUtils
{
	Task<string> CalculateSha1HashAsync(string filePath, CancellationToken cToken);

	Task<string> CalculateSha1HashWithRetryAsync(string filePath, CancellationToken cToken);
}
