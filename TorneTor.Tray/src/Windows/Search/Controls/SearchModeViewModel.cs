/*
 * Pairs a display label with a search mode: ToString returns the label for display, while Equals
 * and GetHashCode look only at the mode.
 */
using TorneTor.Resource.Search;

namespace TorneTor.Tray.Windows.Search.Controls;

public class SearchModeViewModel
{
    public string Label { get; init; }
    public SearchMode Mode { get; init; }

    public override string ToString() {
        return Label;
    }

    public override bool Equals(object obj) {
        var searchMode = (obj as SearchModeViewModel)?.Mode;
        return searchMode == Mode;
    }

    public override int GetHashCode() {
        return Mode.GetHashCode();
    }
}
