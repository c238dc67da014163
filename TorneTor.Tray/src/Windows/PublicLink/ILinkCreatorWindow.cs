namespace TorneTor.Tray.Windows.PublicLink
{
    /// <summary>
    /// The public link creator window, as the container binds it.
    /// </summary>
    public interface ILinkCreatorWindow : IView
    {
    }
}
