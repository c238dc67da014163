using TorneTor.Tray.ViewModelBehavior;

namespace TorneTor.Tray.Windows.About
{
    /// <summary>
    /// The about window's view model shows, hides and closes its window itself.
    /// </summary>
    public interface IAboutViewModel : IViewModel, IShowableViewBehavior, IHideableViewBehavior, ICloseableViewBehavior
    {
    }
}
