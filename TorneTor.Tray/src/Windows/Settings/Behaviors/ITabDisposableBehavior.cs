namespace TorneTor.Tray.Windows.Settings.Behaviors
{
    public interface ITabDisposableBehavior
    {
        /// <summary>
        /// Releases what the tab holds when the settings window is disposed.
        /// </summary>
        void Dispose();
    }
}
