/*
 * Fixes the payload type of single-selection actions to IEntryWrapper.
 */
using TorneTor.Utils.Entry;

namespace TorneTor.Resource.Shell.ContextMenu {
    public abstract class ASingleEntryContextMenuAction : ASinglePayloadContextMenuAction<IEntryWrapper> {
    }
}
