/*
 * Builds the value-type settings a document thumbnail control uses from a search result, a
 * registry entry or an entry wrapper. Each factory copies user, backend identifier, path, version
 * and file type into the positional record struct.
 */
using System;
using TorneTor.Model.Document;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Utils.Entry;

namespace TorneTor.Tray.Controls
{
	public record struct DocumentThumbnailControlSettings(string UserId, string BackendId, string FilePath, int Version, RegistryType FileType)
	{
		/// <summary>
		/// Takes only the first path, and a null Paths gives a null FilePath; FileType stays at its
		/// default because a search result supplies none.
		/// </summary>
		public static DocumentThumbnailControlSettings FromSearchResult(string userId, DocumentSearchResult documentSearchResult)
			=> new(userId, documentSearchResult.Id, documentSearchResult.Paths?[0], (int)documentSearchResult.Version, default);

		public static DocumentThumbnailControlSettings FromRegistryEntry(RegistryEntry entry)
			=> new(entry.UserId, entry.BackendId, entry.FilePath, (int)entry.Version, entry.FileType);

		public static DocumentThumbnailControlSettings FromEntryWrapper(IEntryWrapper entryWrapper)
			=> new(entryWrapper.UserId, entryWrapper.BackendId, entryWrapper.FilePath, entryWrapper.Version, entryWrapper.FileType);
	}
}
