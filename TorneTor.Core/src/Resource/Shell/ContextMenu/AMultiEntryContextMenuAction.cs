/*
 * Fixes the element type of multi-selection actions to IEntryWrapper.
 */
using TorneTor.Utils.Entry;

namespace TorneTor.Resource.Shell.ContextMenu {
    public abstract class AMultiEntryContextMenuAction : AMultiPayloadContextMenuAction<IEntryWrapper> {
    }
}
