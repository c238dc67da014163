/*
 * Declares placeholder operations covering hydration, pin changes, in-sync marking, ignoring,
 * reverting and on-demand population toggles. Only FromPath, IsPlaceholder and
 * RevertDirectoryPlaceholder take a path string; every other member takes an IPlaceholder, which
 * is the type FromPath returns.
 */
using TorneTor.CloudFilterAPI.Placeholders;

namespace TorneTor.FileSystem.Util;

public interface IPlaceholderUtils
{
	void DehydratePlaceholder(IPlaceholder placeholder);

	void DisablePlaceholderOnDemandPopulation(IPlaceholder placeholder);

	void EnablePlaceholderOnDemandPopulation(IPlaceholder placeholder);

	IPlaceholder FromPath(string path);

	void HydratePlaceholder(IPlaceholder placeholder);

	void IgnorePlaceholder(IPlaceholder placeholder);

	bool IsPlaceholder(string path);

	void PinPlaceholder(IPlaceholder placeholder);

	void PinPlaceholderInherited(IPlaceholder placeholder);

	void ResetPlaceholderPin(IPlaceholder placeholder);

	void RevertPlaceholder(IPlaceholder placeholder);

	void RevertDirectoryPlaceholder(string directoryPath);

	void SetPlaceholderInSync(IPlaceholder placeholder);

	void SetPlaceholderNotInSync(IPlaceholder placeholder);

	void UnpinPlaceholder(IPlaceholder placeholder);

	void UnpinNoDehydratePlaceholder(IPlaceholder placeholder);
}
