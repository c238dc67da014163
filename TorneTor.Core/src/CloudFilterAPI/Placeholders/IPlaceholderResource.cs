/*
 * Declares placeholder work driven by RegistryEntry records. It covers creating single or batched
 * placeholders, converting entries, ignoring paths, finding the registry entry behind a
 * placeholder, reading its embedded identity and setting in-sync state. Every creation method
 * defaults to CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC, so callers get in-sync placeholders unless
 * they pass other flags.
 */
using System.Collections.Generic;
using TorneTor.Persistence.Registry;
using Vanara.PInvoke;
using Vanara.Extensions;
using static Vanara.PInvoke.CldApi;
using static Vanara.PInvoke.Kernel32;

namespace TorneTor.CloudFilterAPI.Placeholders;

public interface IPlaceholderResource
{
	void CreatePlaceholderForEntry (
		RegistryEntry                   entry,
		CF_PLACEHOLDER_CREATE_FLAGS     flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC
	);

	Task ConvertEntryToPlaceholderAsync(RegistryEntry entry, CF_CONVERT_FLAGS conversionFlags, CancellationToken cToken);

	/// <summary>
	/// Both ignore calls default updateStatus to true.
	/// </summary>
	Task CreateIgnoredPlaceholderAsync(string fileSystemEntryPath, CancellationToken cToken, bool updateStatus = true);

	Task IgnorePlaceholderAsync(string placeHolderPath, CancellationToken cToken, bool updateStatus = true);

	/// <summary>
	/// This overload takes an explicit IRegistryPersistence, while the next one takes only the
	/// path; both may return null.
	/// </summary>
	Task<RegistryEntry?> GetEntryForPlaceholderAsync(IRegistryPersistence registryPersistence, string placeholderPath, CancellationToken cToken);

	Task<RegistryEntry?> GetEntryForPlaceholderAsync(string placeholderPath, CancellationToken cToken);

	/// <summary>
	/// Receives both an identity and a path, and may return null.
	/// </summary>
	Task<RegistryEntry?> GetEntryForPathOrPlaceholderIdentityAsync(string placeholderIdentity, string placeholderPath, CancellationToken cToken);

	string GetEmbeddedPlaceholderIdentity(string placeholderPath);

	string GetEmbeddedPlaceholderIdentityOrEmpty(string placeholderPath);

	Task CreateOrConvertPlaceholderForEntryAsync(RegistryEntry registryEntry, CF_CONVERT_FLAGS conversionFlags, CancellationToken cToken);

	bool IsPlaceholder(string filePath);

	PlaceholderCreateInfos GetPlaceholderCreateInfoForAll (
		ReadOnlySpan<RegistryEntry> entries,
		CF_PLACEHOLDER_CREATE_FLAGS flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC
	);

	Task<IEnumerable<RegistryEntry>?> FetchCreatePlaceholdersInDirectoryAsync(RegistryEntry entry, CF_PLACEHOLDER_CREATE_FLAGS flags, CancellationToken cToken);

	Task SetEntryPlaceholderNotInSyncAsync(RegistryEntry entry, CancellationToken cToken);

	Task SetEntryPlaceholderInSyncAsync(RegistryEntry entry, CancellationToken cToken);

	/// <summary>
	/// Takes the parent path separately from an array of entries, while the span-based batch method
	/// returns PlaceholderCreateInfos instead of creating.
	/// </summary>
	void CreatePlaceholdersForEntries (
		string parentPath,
		RegistryEntry[] entries,
		CF_PLACEHOLDER_CREATE_FLAGS flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC
	);
}
