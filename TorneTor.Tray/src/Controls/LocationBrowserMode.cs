/*
 * Two modes: pick a single target, or pick several at once.
 */
namespace TorneTor.Tray.Controls
{
    public enum LocationBrowserMode
    {
        SINGLE_SELECT,
        MULTI_SELECT
    }
}
