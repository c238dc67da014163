/*
 * Disposable tree item exposing its id, collection id and folder id, an initial checked state, and
 * search filtering.
 */
using System;

namespace TorneTor.Tray.Controls
{
    public interface ILocationBrowserItemViewModel : IDisposable
    {
        string Id { get; }

        string CollectionId { get; }

        string FolderId { get; }

        void SetInitialChecked(bool isInitialChecked);

        bool ApplyFilter(string searchText);

        void ClearFilter();
    }
}
