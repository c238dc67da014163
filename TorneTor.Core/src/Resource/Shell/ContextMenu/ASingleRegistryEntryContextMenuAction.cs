/*
 * Fixes the payload type of single-selection actions to RegistryEntry.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Shell.ContextMenu {
    public abstract class ASingleRegistryEntryContextMenuAction : ASinglePayloadContextMenuAction<RegistryEntry> {

    }
}
