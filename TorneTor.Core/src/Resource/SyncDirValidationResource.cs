/*
 * Decides whether a directory may become the sync location by running checks in a fixed order and
 * stopping at the first one that fails. Every failure is reported through NotifyOrLog and returns
 * false, so a caller learns only the first problem; true comes back only when all checks pass.
 * Checks on the path string run first, then file system queries against the drive and the nearest
 * existing directory, and last a lookup of any sync root already registered there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorneTor.CloudFileSystem;
using TorneTor.CloudFilterAPI;
using TorneTor.FileSystem.Util;
using TorneTor.Localization.Features.Resource;
using TorneTor.Notification;
using TorneTor.Resources;
using TorneTor.Utils;
using Ninject;
using Vanara.PInvoke;

namespace TorneTor.Resource
{
  public class SyncDirValidationResource : ISyncDirValidationResource
  {
    private readonly IFileUtils _fileUtils;
    private readonly ITorneTorCloudFileSystem _cloudFileSystem;
    private readonly CloudFilterResource _cloudFilterResource;
    private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(SyncDirValidationResource));

    public SyncDirValidationResource(IFileUtils fileUtils, ITorneTorCloudFileSystem cloudFileSystem,
      CloudFilterResource cloudFilterResource)
    {
      _fileUtils = fileUtils;
      _cloudFileSystem = cloudFileSystem;
      _cloudFilterResource = cloudFilterResource;
    }

    public async Task<bool> ValidateSyncDirPathAsync(string path, bool showNotifications = true)
    {
      // 'C' or 'C:' or 'C:XYZ' - path is valid but relative and thus won't work for us
      if (!Path.IsPathFullyQualified(path))
      {
        NotifyOrLog($"'{path}' is not an absolute path.", showNotifications);
        return false;
      }

      // The current SyncBaseDir itself passes, compared case-insensitively, so re-validating the
      // present location is allowed, while a different path that IsSubPathOf relates to it is
      // rejected.
      if (!string.Equals(DataPathUtils.SyncBaseDir, path, StringComparison.OrdinalIgnoreCase) &&
          DataPathUtils.IsSubPathOf(DataPathUtils.SyncBaseDir, path))
      {
        NotifyOrLog(
          string.Format(SyncDirValidationResourceMessages.NotValidPathIsSubpathOfCurrent, Assets.ApplicationName),
          showNotifications);
        return false;
      }
      
      // https://learn.microsoft.com/en-us/windows/win32/fileio/naming-a-file?redirectedfrom=MSDN#maximum-path-length-limitation
      // 260 excluding trailing nullbyte
      if (path.Length > DataPathUtils.MAX_PATH_LENGTH)
      {
        NotifyOrLog(
          string.Format(SyncDirValidationResourceMessages.NotValidPathLength, Assets.ApplicationName),
          showNotifications);
        return false;
      }

      // NTFS and access checks run before the network drive test, so an inaccessible drive is
      // reported as not writeable rather than as invalid.
      if (!_fileUtils.IsNtfs(path))
      {
        NotifyOrLog(SyncDirValidationResourceMessages.NotNtfsDriveErrorMessage, showNotifications);
        return false;
      }

      if (!_fileUtils.IsDirectoryAccessible(path))
      {
        NotifyOrLog(SyncDirValidationResourceMessages.NotWriteableDriveErrorMessage, showNotifications);
        return false;
      }

      try
      {
        if (_fileUtils.IsNetworkDrive(path))
        {
          NotifyOrLog(string.Format(SyncDirValidationResourceMessages.NetworkDriveErrorMessage, path),
            showNotifications, SyncDirValidationResourceMessages.NetworkDriveErrorTitle);
          return false;
        }
      }
      catch
      {
        // Any exception from the network drive test is reported as an invalid drive instead of
        // escaping to the caller.
        NotifyOrLog(string.Format(SyncDirValidationResourceMessages.InvalidDriveErrorMessage, path),
          showNotifications, SyncDirValidationResourceMessages.InvalidDriveErrorTitle);
        return false;
      }

      // Here and in the sync root lookup below, existingPath is inspected rather than path; a
      // reparse point there rejects the target.
      string existingPath = _fileUtils.GetFirstExistingDirectoryPathSegment(path);
      var folderAttributes = _fileUtils.GetDirectoryAttributes(existingPath);
      if (folderAttributes.HasFlag(FileAttributes.ReparsePoint))
      {
        NotifyOrLog(
          string.Format(SyncDirValidationResourceMessages.TargetDirectoryReparsePoint, path), showNotifications);
        return false;
      }

      // Any entry in the target, file or folder, fails validation; the dialog for this case is
      // titled with the mount point message.
      if (_fileUtils.GetFileSystemEntries(path).Length > 0)
      {
        NotifyOrLog(string.Format(SyncDirValidationResourceMessages.TargetDirectoryNotEmpty, path),
          showNotifications,
          SyncDirValidationResourceMessages.MountPointNotEmpty);
        return false;
      }

      var syncRootInfo = await _cloudFileSystem.GetWinRTSyncRootInfoByPathAsync(existingPath, true);
      // A null result passes, as does a sync root whose Id equals CurrentSyncRootId; any other Id
      // is logged with both values and reported with that root's display name.
      if (syncRootInfo != null && syncRootInfo.Id != _cloudFilterResource.CurrentSyncRootId)
      {
        _logger.Debug(
          $"Mismatch in sync root ID. Got: '{syncRootInfo.Id}' Expected: '{_cloudFilterResource.CurrentSyncRootId}'");
        NotifyOrLog(string.Format(SyncDirValidationResourceMessages.AlreadyConnectedErrorMessage,
            syncRootInfo.DisplayNameResource,
            Assets.ApplicationName),
          showNotifications, SyncDirValidationResourceMessages.AlreadyConnectedErrorTitle);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Always logs the message as a warning; the dialog appears only when showNotifications is true
    /// and ShowNotificationDialog has a handler, titled with title or the generic error text when
    /// title is null.
    /// </summary>
    private void NotifyOrLog(string message, bool showNotifications, string title = null)
    {
      if (showNotifications)
      {
        Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING,
          title ?? Localization.Messages.Error, message, false, null, false);
      }

      _logger.Warn(message);
    }
  }
}
