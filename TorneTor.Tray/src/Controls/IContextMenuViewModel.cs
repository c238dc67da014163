/*
 * Base of both menu view models: items, open state, data context and a cancellable asynchronous
 * refresh.
 */
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Controls
{
	public interface IContextMenuViewModel
	{
		IEnumerable ItemsSource { get; set; }

		bool IsOpen { get; set; }
		
		object DataContext { get; set; }

		Task RefreshAsync(CancellationToken cToken);
	}
}
