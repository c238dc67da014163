/*
 * Shows the update window for a client update asynchronously and yields a nullable boolean result.
 */
using System.Threading.Tasks;

using TorneTor.Model.Update;
using TorneTor.Resource.Update;

namespace TorneTor.Tray.Windows.Update
{
    public interface IUpdateWindowViewModel : IViewModel
    {
        Task<bool?> ShowAsync(ClientUpdate update);
    }
}
