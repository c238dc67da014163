/*
 * Pairs a display label with a sort order: ToString returns the label for display, while Equals
 * and GetHashCode look only at the order.
 */
using TorneTor.Model.Document;

namespace TorneTor.Tray.Windows.Search.Controls;

public class SearchOrderViewModel
{
    public string Label { get; init; }
    public SearchOrder Order { get; init; }

    public override string ToString() {
        return Label;
    }

    public override bool Equals(object obj) {
        var searchOrder = (obj as SearchOrderViewModel)?.Order;
        return searchOrder == Order;
    }

    public override int GetHashCode() {
        return Order.GetHashCode();
    }
}
