/*
 * Applies a theme to the application through its interface.
 */
namespace TorneTor.Tray.Theme
{
    public interface IThemeManager
    {
        void ApplyTheme(IApplication app);
    }
}
