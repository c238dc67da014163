/*
 * Declares a synchronous size-limit check on a required byte count.
 */
namespace TorneTor.FileSystem.Resources;

public interface IFileSizeLimitResource
{
	void ThrowIfExceedsFileSizeLimit(long requiredBytes);
}
