/*
 * Resolves thumbnails for synced files to preview images cached on disk per user, downloading them
 * through the fetcher when missing. The path overload checks that the file exists, lies under the
 * sync root, is a placeholder and has a registry entry, then passes its user, backend id and
 * version to the second overload. Empty is returned for a missing or outside file and for
 * unsupported or failed downloads, NotYetAvailable for conditions that may change, such as being
 * offline, cancellation or a preview not ready yet.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Localization.Features.Resource;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Exceptions;
using TorneTor.Service;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Resource
{
  public class ThumbnailResource : IThumbnailResource
  {
    private static readonly log4net.ILog
      _logger = log4net.LogManager.GetLogger(typeof(ThumbnailResource));

    private readonly IThumbnailFetcher _thumbnailFetcher;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IConnectivityTracker _connectivityTracker;

    public ThumbnailResource(IThumbnailFetcher thumbnailFetcher,
      IPlaceholderResource placeholderResource, IConnectivityTracker connectivityTracker)
    {
      _thumbnailFetcher = thumbnailFetcher;
      _placeholderResource = placeholderResource;
      _connectivityTracker = connectivityTracker;
    }

    public async Task<ThumbnailRequest> GetThumbnailAsync(string path, uint size, CancellationToken cToken)
    {
      if (!File.Exists(path))
      {
        _logger.Warn($"File of requested thumbnail '{Obfuscator.Path(path)}' does not exist.");
        return ThumbnailRequest.Empty;
      }

      if (string.IsNullOrEmpty(DataPathUtils.GetInternalRelativePath(path)))
      {
        _logger.Warn($"Path of requested thumbnail '{Obfuscator.Path(path)}' is not under sync root.");
        return ThumbnailRequest.Empty;
      }

      if (!Placeholder.IsPlaceholder(path))
      {
        _logger.Debug($"File of requested thumbnail '{Obfuscator.Path(path)}' is not a placeholder.");
        return ThumbnailRequest.NotYetAvailable;
      }

      var entry = await _placeholderResource.GetEntryForPlaceholderAsync(path, cToken);
      if (entry == null)
      {
        _logger.Warn($"No registry entry for requested thumbnail path '{Obfuscator.Path(path)}'.");
        return ThumbnailRequest.NotYetAvailable;
      }

      return await GetThumbnailAsync(entry.UserId, entry.BackendId, entry.Version, size, cToken);
    }

    public async Task<ThumbnailRequest> GetThumbnailAsync(string userId, string backendId, long version,
      uint size, CancellationToken cToken)
    {
      // Offline, a cached file for the same key is still served by the code below; only when it is
      // absent does the request end as NotYetAvailable.
      if (!_connectivityTracker.IsConnectedToBackend
          && !File.Exists(GetPreviewFilePath(userId, backendId, version, SizeFromRequested(size))))
      {
        _logger.Debug($"Cannot get thumbnail for '{backendId}'. Client is offline.");
        return ThumbnailRequest.NotYetAvailable;
      }

      string directory = DataPathUtils.GetPreviewDirectory(userId);
      // The per-user preview directory is created before the fetch so the preview file can be
      // written into it.
      if (!Directory.Exists(directory))
      {
        Directory.CreateDirectory(directory);
      }
      
      try
      {
        string previewPath = GetPreviewFilePath(userId, backendId, version, SizeFromRequested(size));
        // A cached file is returned without contacting the server; since the version is part of
        // the name, a new document version misses the cache and is downloaded afresh.
        if (File.Exists(previewPath))
        {
          return new ThumbnailRequest(previewPath);
        }
        
        await _thumbnailFetcher.FetchAsync(previewPath,
          new ThumbnailFetchRequest(previewPath, userId, backendId, version, SizeFromRequested(size)), cToken);

        return new ThumbnailRequest(previewPath);
      }
      catch (NoContentException)
      {
        _logger.DebugFormat("Preview is not yet available for document '{0}'.", backendId);
        return ThumbnailRequest.NotYetAvailable;
      }
      catch (Exception e) when (e is NotFoundException or ForbiddenException or NotAcceptableException)
      {
        // Unsupported documents fall through to Empty, like the unexpected errors in the last
        // catch, whereas the other failures return NotYetAvailable.
        _logger.DebugFormat("Previews are not supported for document '{0}'.", backendId);
      }
      catch (OperationCanceledException)
      {
        _logger.DebugFormat("Failed to download preview for '{0}'. The request timed out or the download was canceled.", backendId);
        return ThumbnailRequest.NotYetAvailable;
      }
      catch (FileSystem.Exceptions.InsufficientDiskSpaceException)
      {
        _logger.DebugFormat("Failed to download preview for '{0}'. Insufficient disk space available for thumbnail cache.", backendId);
        return ThumbnailRequest.NotYetAvailable;
      }
      catch (Exception e) when (e.IsConnectionError())
      {
        _logger.DebugFormat("Failed to download preview for '{0}'. Client is offline.", backendId);
        return ThumbnailRequest.NotYetAvailable;
      }
      catch (Exception e)
      {
        _logger.WarnFormat("Error downloading preview for document '{0}' in {1}: {2}", backendId, size, e);
      }
      return ThumbnailRequest.Empty;
    }

    public void ClearThumbnailCache()
    {
      // Deletes the whole preview data tree recursively; does nothing if it does not exist.
      string path = DataPathUtils.GetPreviewDataPath();
      if (Directory.Exists(path))
      {
        Directory.Delete(path, true);
      }
    }

    private string GetPreviewFilePath(string userId, string backendId, long version, PreviewSize size)
    {
      // The name is backendId, an underscore, the version, then x and the size enum as an integer;
      // document d1 at version 3 requested at 800 becomes d1_3x followed by the MEDIUM value.
      return Path.Combine(DataPathUtils.GetPreviewDirectory(userId), $"{backendId}_{version}x{(int)size}");
    }

    private PreviewSize SizeFromRequested(uint size)
    {
      // Maps a requested size to the largest bucket it reaches: 1080 and up LARGE, from 720
      // MEDIUM, from 480 SMALL, from 240 MINI, anything smaller including 0 TINY; 256 gives MINI.
      return size switch
      {
        >= 1080 => PreviewSize.LARGE,
        >= 720 => PreviewSize.MEDIUM,
        >= 480 => PreviewSize.SMALL,
        >= 240 => PreviewSize.MINI,
        _ => PreviewSize.TINY,
      };
    }
  }
}
