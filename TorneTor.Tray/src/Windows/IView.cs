/*
 * A view exposes the view model behind it.
 */
namespace TorneTor.Tray.Windows
{
    public interface IView
    {
        IViewModel ViewModel { get; }
    }
}
