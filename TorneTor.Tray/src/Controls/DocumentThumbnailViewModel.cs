using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorneTor.Resource;
using TorneTor.Tray.Utils;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using log4net;

namespace TorneTor.Tray.Controls
{
	/// <summary>
	/// Shows the icon of a document's file type until the server's thumbnail of that document
	/// version is loaded; the tooltip shows a larger preview, loaded when it first opens.
	/// </summary>
	public sealed partial class DocumentThumbnailViewModel : ObservableObject, IDocumentThumbnailViewModel
	{
		private const uint THUMBNAIL_SIZE = 64;
		private const uint PREVIEW_SIZE = 256;

		private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentThumbnailViewModel));
		private readonly IThumbnailResource _thumbnailResource;
		private readonly IImageResource _imageResource;
		private readonly CancellationTokenSource _cancellationTokenSource = new();
		private DocumentThumbnailControlSettings _settings;

		[ObservableProperty]
		private ImageSource _thumbnail;

		[ObservableProperty]
		private ImageSource _preview;

		public DocumentThumbnailViewModel(IThumbnailResource thumbnailResource, IImageResource imageResource)
		{
			_thumbnailResource = thumbnailResource;
			_imageResource = imageResource;
		}

		public void Load(DocumentThumbnailControlSettings settings)
		{
			_settings = settings;
			Thumbnail = _imageResource.GetAssociatedFileTypeIcon(settings.FilePath);
		}

		public void SetDefaultThumbnail()
		{
			Thumbnail = _imageResource.DefaultFileIcon;
		}

		/// <summary>
		/// Keeps the file type icon when the server has no thumbnail for the document.
		/// </summary>
		public async Task LoadThumbnailAsync(CancellationToken cToken)
		{
			Thumbnail = await LoadImageAsync(THUMBNAIL_SIZE, cToken) ?? Thumbnail;
		}

		/// <summary>
		/// The preview is fetched once, on the first opening of the tooltip.
		/// </summary>
		public async Task TooltipOpeningAsync(CancellationToken cToken)
		{
			if (Preview != null)
			{
				return;
			}

			Preview = await LoadImageAsync(PREVIEW_SIZE, cToken);
		}

		private async Task<ImageSource> LoadImageAsync(uint size, CancellationToken cToken)
		{
			// Folders and entries without a backend id have no server thumbnail.
			if (string.IsNullOrEmpty(_settings.BackendId))
			{
				return null;
			}

			using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, _cancellationTokenSource.Token);
			try
			{
				var request = await _thumbnailResource.GetThumbnailAsync(_settings.UserId, _settings.BackendId, _settings.Version, size, linkedSource.Token);
				if (!request.IsRemoteAvailable)
				{
					return null;
				}

				// Loaded into memory at once, so the cached file is not kept open.
				var image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.UriSource = new Uri(request.ThumbnailPath);
				image.EndInit();
				image.Freeze();
				return image;
			}
			catch (OperationCanceledException)
			{
				return null;
			}
			catch (Exception ex)
			{
				_logger.Warn($"Failed to load thumbnail of '{_settings.BackendId}'", ex);
				return null;
			}
		}

		public void Dispose()
		{
			_cancellationTokenSource.CleanupSource();
		}
	}
}
