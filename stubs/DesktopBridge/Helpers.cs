// Stand-in for DesktopBridge.Helpers (not served): this program is not run as a packaged (UWP) app.
namespace DesktopBridge
{
    public class Helpers
    {
        public bool IsRunningAsUwp() => false;
    }
}
