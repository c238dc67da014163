/*
 * Context menu view model that also exposes its WPF ContextMenu control.
 */
using System.Windows.Controls;

namespace TorneTor.Tray.Controls
{
	public interface IWpfContextMenuViewModel : IContextMenuViewModel
	{
		ContextMenu Menu { get; }
	}
}
