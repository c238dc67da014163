/*
 * Context menu view model that also exposes its Windows Forms ContextMenuStrip.
 */
using System.Windows.Forms;

namespace TorneTor.Tray.Controls
{
	public interface IFormsContextMenuViewModel : IContextMenuViewModel
	{
		ContextMenuStrip Menu { get; }
	}
}
