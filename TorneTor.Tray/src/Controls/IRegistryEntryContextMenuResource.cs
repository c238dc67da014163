/*
 * Builds WPF menus for a wrapped entry's collection, folder or document sync events; document
 * menus also take a deletion flag.
 */
using TorneTor.Utils.Entry;

namespace TorneTor.Tray.Controls
{
	public interface IRegistryEntryContextMenuResource
	{
		IWpfContextMenuViewModel BuildForCollectionSyncEvent(IEntryWrapper entryWrapper);
		IWpfContextMenuViewModel BuildForDocumentSyncEvent(IEntryWrapper entryWrapper, bool isDeletion);
		IWpfContextMenuViewModel BuildForFolderSyncEvent(IEntryWrapper entryWrapper);
	}
}
