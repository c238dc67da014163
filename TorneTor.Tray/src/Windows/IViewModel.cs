/*
 * Disposable view model that can be shown asynchronously and closed.
 */
using System;
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows
{
    public interface IViewModel : IDisposable
    {
        Task ShowAsync();

        void Close();
    }
}
