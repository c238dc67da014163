/*
 * Names three context menu groups with explicit integer values 0, 1 and 2.
 */
namespace TorneTor.CommunicationService.Model
{
    public enum ContextMenuActionGroup
    {
        DEFAULT = 0,
        SYNC = 1,
        SETTINGS = 2
    }
}
