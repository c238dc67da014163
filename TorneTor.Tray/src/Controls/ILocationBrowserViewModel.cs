/*
 * Contract for a location browser that loads asynchronously from settings and works in single or
 * multi select. It reports selection and error changes through events, exposes state flags, and
 * returns the multi-select changes as a read-only list.
 */
using TorneTor.Resource.Location;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Controls
{
    public interface ILocationBrowserViewModel : IDisposable
    {
        event Action<ILocationBrowserItemViewModel> OnSingleSelectionChanged;

        event Action<bool> OnErrorStateChanged;


        Task LoadAsync(LocationBrowserSettings settings, CancellationToken cToken);

        ILocationBrowserItemViewModel SelectedTarget { get; }

        bool HasError { get; }

        bool IsMultiSelect { get; }
        
        bool HasTopLevel { get; }

        bool HasChanges { get; }


        IReadOnlyList<LocationStateChange> GetMultiSelectState();
    }
}
