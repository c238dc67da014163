/*
 * View model that also exposes a unique key string.
 */
namespace TorneTor.Tray.Windows
{
    public interface IUniqueViewModel : IViewModel
    {
        string UniqueViewModelKey { get; }
    }
}
