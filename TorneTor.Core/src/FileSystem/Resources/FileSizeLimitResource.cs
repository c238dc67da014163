/*
 * Rejects a size above the configured per-file limit, which is stored in megabytes and converted
 * to bytes. A non-positive size, or a limit of zero or less, skips the check.
 */
using TorneTor.FileSystem.Exceptions;
using TorneTor.Resource.Settings;

namespace TorneTor.FileSystem.Resources;

public class FileSizeLimitResource : IFileSizeLimitResource
{
    private readonly ISettingsResource _settingsResource;

    public FileSizeLimitResource(ISettingsResource settingsResource)
    {
        _settingsResource = settingsResource;
    }

    public void ThrowIfExceedsFileSizeLimit(long requiredBytes)
    {
        if (requiredBytes <= 0)
        {
            return;
        }

        long fileSizeLimitInB = _settingsResource.FileSizeLimitMB;
        // Example: a limit of 5 gives 5,242,880 bytes, so 6,000,000 bytes throws.
        fileSizeLimitInB *= 1024L * 1024L;
        if (fileSizeLimitInB <= 0)
        {
            return;
        }

        if (requiredBytes > fileSizeLimitInB)
        {
            throw new FileSizeLimitExceededException(requiredBytes, fileSizeLimitInB);
        }
    }
}
