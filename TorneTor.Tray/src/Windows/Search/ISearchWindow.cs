namespace TorneTor.Tray.Windows.Search
{
    /// <summary>
    /// The search window, as the container binds it.
    /// </summary>
    public interface ISearchWindow : IView
    {
    }
}
