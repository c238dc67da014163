/*
 * Builds the main context menu for Windows Forms or for WPF.
 */
namespace TorneTor.Tray.Controls
{
	public interface IMainContextMenuResource
	{
		IFormsContextMenuViewModel BuildForForms();
		IWpfContextMenuViewModel BuildForWPF();
	}
}
