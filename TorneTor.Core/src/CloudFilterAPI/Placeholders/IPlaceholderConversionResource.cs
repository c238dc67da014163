/*
 * Declares conversion of the file system entry at a path into a placeholder, given an identity
 * string and CF_CONVERT_FLAGS.
 */
using TorneTor.Persistence.Registry;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Placeholders;

public interface IPlaceholderConversionResource
{
	void ConvertToPlaceholder(string fileSystemEntryPath, string fileIdentity, CF_CONVERT_FLAGS conversionFlags);
}
