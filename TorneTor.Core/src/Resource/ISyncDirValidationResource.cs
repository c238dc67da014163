/*
 * Validates a sync directory path; showNotifications defaults to true.
 */
using System.Threading.Tasks;

namespace TorneTor.Resource;

public interface ISyncDirValidationResource
{
    Task<bool> ValidateSyncDirPathAsync(string path, bool showNotifications = true);
}
