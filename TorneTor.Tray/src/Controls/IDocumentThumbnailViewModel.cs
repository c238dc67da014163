/*
 * Disposable thumbnail view model: Load takes settings, SetDefaultThumbnail sets a default
 * thumbnail, and thumbnail loading and tooltip opening are cancellable async.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace TorneTor.Tray.Controls
{
	public interface IDocumentThumbnailViewModel : System.IDisposable
	{
		void Load(DocumentThumbnailControlSettings settings);
		Task TooltipOpeningAsync(CancellationToken cToken);
		void SetDefaultThumbnail();
		Task LoadThumbnailAsync(CancellationToken cToken);
	}
}
