using TorneTor.Tray.Controls;

namespace TorneTor.Tray.Windows.Search
{
    /// <summary>
    /// One row of the search results: its properties load from the found entry, then its view.
    /// </summary>
    public interface ISearchResultViewModel : IEntryViewModel
    {
    }
}
