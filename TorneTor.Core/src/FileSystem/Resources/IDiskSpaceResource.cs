/*
 * Declares an asynchronous disk-space check of a path against a required byte count.
 */
using Vanara.PInvoke;

namespace TorneTor.FileSystem.Resources;

public interface IDiskSpaceResource
{
	Task ThrowIfOutOfDiskSpaceAsync(string path, long requiredBytes, CancellationToken cToken);
}
