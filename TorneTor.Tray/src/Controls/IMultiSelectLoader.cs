/*
 * Returns an optional boolean state for an item id, where null is allowed.
 */
namespace TorneTor.Tray.Controls
{
    public interface IMultiSelectLoader
    {
        bool? GetState(string id);
    }
}
