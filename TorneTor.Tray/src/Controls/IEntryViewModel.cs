/*
 * Contract for a disposable view model that loads an entry's properties with cancellation and
 * separately loads its view.
 */
using TorneTor.Utils.Entry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Controls
{
    public interface IEntryViewModel : IDisposable
    {
        Task LoadPropertiesAsync(IEntryWrapper entry, CancellationToken cToken);

        Task LoadViewAsync();
    }
}
