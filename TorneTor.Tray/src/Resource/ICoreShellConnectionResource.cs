/*
 * Exposes a single request to show the settings window.
 */
namespace TorneTor.Tray.Resource
{
    public interface ICoreShellConnectionResource
    {
        void ShowSettingsWindow();
    }
}
