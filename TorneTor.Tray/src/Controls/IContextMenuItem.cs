/*
 * Exposes a menu item's enabled, visible and tooltip state, plus an asynchronous, cancellable
 * refresh.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Controls
{
	public interface IContextMenuItem
	{
		bool IsEnabled { get; set; }
		bool IsVisible { get; set; }
		string ToolTipText { get; set; }

		Task RefreshAsync(CancellationToken cToken);
	}
}
