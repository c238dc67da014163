/*
 * Flags a save handler sets to cancel closing or request a refresh.
 */
namespace TorneTor.Tray.Windows.Settings.Tabs
{
    public class SaveEventArgs
    {
        public bool CancelClose { get; set; }
        public bool RefreshRequired { get; set; }
    }
}
