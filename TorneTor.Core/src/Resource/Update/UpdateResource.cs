/*
 * Checks a remote JSON update index against the installed version, downloads the offered MSIX
 * bundle into packaged local data, checks its SHA-512 hash, and installs it with a forced shutdown
 * and a registered restart. Every check goes through GetAvailableUpdateAsync, which fetches and
 * validates the index via GetUpdateInfoAsync and ValidateProvidedUpdateInfo. Installing expects
 * DownloadBundleAsync to have written the bundle first; VerifyDownloadedBundleAsync hashes that
 * same file. State shared across calls is the IsCheckingForUpdates guard, the cached bundle path,
 * and the critical-update flag and date kept in settings, which CleanupUpdate resets when it
 * deletes the bundle.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using log4net;

using Ninject.Syntax;

using TorneTor.Config;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Update;
using TorneTor.Notification;
using TorneTor.Resources.Common.Config;
using TorneTor.Rest.Clients.Update;
using TorneTor.Resource.Settings;
using TorneTor.Service;
using TorneTor.Utils;

using Windows.Management.Deployment;

namespace TorneTor.Resource.Update;

public class UpdateResource : IUpdateResource
{
    /// <summary>
    /// Only this exact channel name selects the staging index URL in the constructor.
    /// </summary>
    private const string UPDATE_CHANNEL_STAGING = "staging";

    private const string UPDATE_FILENAME = "client_update.msixbundle";

    /// <summary>
    /// Chunk size in bytes handed to CopyToWithProgressAsync for each copy step.
    /// </summary>
    private const int DOWNLOAD_BUFFER_SIZE = 81920;

    private static readonly ILog _logger = LogManager.GetLogger(typeof (UpdateResource));

    private readonly string _installedVersion;

    private readonly string _updateIndexUrl;

    private readonly IResolutionRoot _resolutionRoot;

    private readonly ISettingsResource _settingsResource;

    private readonly IFileUtils _fileUtils;

    private readonly ITimeResource _timeResource;

    private readonly IEnvironmentResource _environmentResource;

    private readonly IPackageManagerResource _packageManagerResource;

    private readonly IConnectivityTracker _connectivityTracker;

    private string _updateBundlePath;

    /// <summary>
    /// True while a check runs; a second check started meanwhile returns NoUpdate instead of
    /// running in parallel.
    /// </summary>
    public bool IsCheckingForUpdates { get; private set; }

    /// <summary>
    /// Only tests that the file exists; its content is checked separately by
    /// VerifyDownloadedBundleAsync.
    /// </summary>
    public bool HasLocalBundle => File.Exists(UpdateBundlePath);

    /// <summary>
    /// Built on first access and cached in _updateBundlePath, so every method uses the same file.
    /// </summary>
    private string UpdateBundlePath => _updateBundlePath ??= Path.Combine(Constants.PackagedLocalDataPath, UPDATE_FILENAME);

    /// <summary>
    /// IncludeFields lets the serializer fill public fields of UpdateInfo as well as properties.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        IncludeFields = true
    };

    public UpdateResource(IResolutionRoot resolutionRoot, IDistributorInfoResource distributorInfoResource, ISettingsResource settingsResource, IFileUtils fileUtils, ITimeResource timeResource, IEnvironmentResource environmentResource, IPackageManagerResource packageManagerResource, IConnectivityTracker connectivityTracker, IConstantsResource constantsResource)
    {
        _resolutionRoot = resolutionRoot;
        _settingsResource = settingsResource;
        _fileUtils = fileUtils;
        _timeResource = timeResource;
        _environmentResource = environmentResource;
        _packageManagerResource = packageManagerResource;
        _connectivityTracker = connectivityTracker;
        _installedVersion = constantsResource.ApplicationVersion;
        // Any channel other than "staging", null included, uses the production index URL.
        _updateIndexUrl = Constants.UpdateChannel != UPDATE_CHANNEL_STAGING ? distributorInfoResource.UpdateIndexUrl : distributorInfoResource.UpdateIndexUrlStaging;
    }

    public void CheckForUpdatesInteractivelyInBackground(CancellationToken cToken)
    {
        // The task StartNew returns is discarded, so the caller never waits; the inner method
        // reports every outcome through toasts.
        Task.Factory.StartNew(delegate
        {
            return CheckForUpdatesInteractivelyAsync(cToken);
        }, cToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public async Task<ClientUpdateDialogResult> CheckForUpdatesInteractivelyAsync(CancellationToken cToken)
    {
        // The interactive variant tells the user the check was skipped rather than returning
        // silently.
        if (IsCheckingForUpdates)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.Warn(Messages.UpdateCheckFailedAlreadyRunning));
            return ClientUpdateDialogResult.NoUpdate;
        }
        IsCheckingForUpdates = true;
        try
        {
            ClientUpdate update = await GetAvailableUpdateAsync(cToken);
            if (update != null)
            {
                return new ClientUpdateDialogResult(await Notifications.ShowUpdateWindow?.Invoke(update), update);
            }
            // Reached only when no newer version was found.
            Notifications.ShowToast?.Invoke(ToastSettings.Info(Messages.UpToDateTile, "update_test"));
        }
        catch (HttpRequestException f) when (f.IsConnectionError())
        {
            _logger.Warn("Checking for updates failed", f);
            Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.UpdateCheckFailedNetwork, "update_test"));
        }
        catch (Exception ex)
        {
            _logger.Warn("Checking for updates failed", ex);
            Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.UpdateCheckFailedGeneric, "update_test"));
        }
        finally
        {
            // Runs on every exit path, so a failed check never leaves later checks blocked.
            IsCheckingForUpdates = false;
        }
        return ClientUpdateDialogResult.NoUpdate;
    }

    /// <summary>
    /// Silent variant: no toasts; a connection error also marks the connectivity tracker as
    /// disconnected.
    /// </summary>
    public async Task<ClientUpdateDialogResult> CheckForUpdatesAsync(CancellationToken cToken)
    {
        if (IsCheckingForUpdates)
        {
            return ClientUpdateDialogResult.NoUpdate;
        }
        IsCheckingForUpdates = true;
        try
        {
            ClientUpdate update = await GetAvailableUpdateAsync(cToken);
            if (update != null)
            {
                return new ClientUpdateDialogResult(await Notifications.ShowUpdateWindow?.Invoke(update), update);
            }
        }
        catch (Exception f) when (f.IsConnectionError())
        {
            _logger.Warn("Checking for updates failed due to a connection error", f);
            _connectivityTracker.SetDisconnected();
        }
        catch (Exception ex)
        {
            _logger.Warn("Checking for updates failed", ex);
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
        return ClientUpdateDialogResult.NoUpdate;
    }

    /// <summary>
    /// Swallows every exception, including the missing-URL InvalidOperationException, and returns
    /// null.
    /// </summary>
    public async Task<ClientUpdate> TryGetAvailableUpdateAsync(CancellationToken cToken)
    {
        try
        {
            return await GetAvailableUpdateAsync(cToken);
        }
        catch (Exception ex)
        {
            _logger.Warn("Unable to check for updates", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns null when the installed version is unknown, the client is current, or the index
    /// fails parsing or validation; HTTP errors and a blank index URL propagate as exceptions.
    /// </summary>
    public async Task<ClientUpdate> GetAvailableUpdateAsync(CancellationToken cToken)
    {
        if (string.IsNullOrWhiteSpace(_updateIndexUrl))
        {
            throw new InvalidOperationException("UpdateURL has not been provided");
        }
        try
        {
            if (_installedVersion == null)
            {
                _logger.WarnFormat("Unable to determine current version. Cannot check for updates...");
                return null;
            }
            UpdateInfo updateInfo = await GetUpdateInfoAsync(cToken);
            if (updateInfo == null)
            {
                _logger.WarnFormat("Failed to parse update information provided by server. Won't update.");
            }
            if (!ClientUpdate.IsNewerThan(_installedVersion, updateInfo.Version))
            {
                _logger.Debug("Client '" + _installedVersion + "' is up-to-date. Not triggering version update");
                return null;
            }
            bool isCriticalUpdate = ClientUpdate.IsCriticalUpdate(updateInfo.MinSupportedVersion, _installedVersion);
            // The date is set only on first detection, so later checks keep it and the reported
            // day count grows.
            if (isCriticalUpdate && !_settingsResource.CriticalUpdateAvailable)
            {
                _settingsResource.CriticalUpdateAvailable = true;
                _settingsResource.CriticalUpdateAvailabilityDate = _timeResource.UtcNow;
            }
            _logger.InfoFormat("New update available! Remote: '{0}' > Installed: '{1}'.", updateInfo.Version, _installedVersion);
            // The days value is truncated by the int cast, e.g. a critical update first seen 10.8
            // days ago gives 10.
            return ClientUpdate.FromInfo(updateInfo, isCriticalUpdate, (int)(_timeResource.UtcNow - _settingsResource.CriticalUpdateAvailabilityDate).TotalDays);
        }
        catch (JsonException ex)
        {
            _logger.Warn("Unable to parse update information from server", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns false, never throws, for any failure after the argument checks, cancellation
    /// included.
    /// </summary>
    public async Task<bool> DownloadBundleAsync(UpdateLink updateLink, IProgress<double> progress, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(updateLink, "updateLink");
        ArgumentException.ThrowIfNullOrWhiteSpace(UpdateBundlePath, "UpdateBundlePath");
        // File.OpenWrite below does not truncate, so an old bundle is deleted first to avoid
        // leftover bytes at the end of a shorter new one.
        if (File.Exists(UpdateBundlePath))
        {
            _logger.Warn("Local bundle already exists @ " + UpdateBundlePath + ". Deleting...");
            File.Delete(UpdateBundlePath);
        }
        try
        {
            using IUpdateDownloadWebClient client = _resolutionRoot.SafeGet<IUpdateDownloadWebClient>();
            // ResponseHeadersRead lets the body be streamed to disk instead of buffered, which
            // makes progress reporting possible.
            HttpResponseMessage response = await client.GetAsync(updateLink.Url, HttpCompletionOption.ResponseHeadersRead, cToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Error($"Failed to download update bundle from '{updateLink.Url}'. Server responded with {response.StatusCode}");
                return false;
            }
            // The content length is required as the total the progress is measured against.
            long? totalDownloadSize = response.Content?.Headers?.ContentLength;
            if (!totalDownloadSize.HasValue)
            {
                _logger.Error("Failed to download update bundle from '" + updateLink.Url + "'. Server response is missing valid content length header.");
                return false;
            }
            await using Stream dlStream = await response.Content.ReadAsStreamAsync(cToken);
            await using FileStream fsStream = File.OpenWrite(UpdateBundlePath);
            await dlStream.CopyToWithProgressAsync(fsStream, DOWNLOAD_BUFFER_SIZE, totalDownloadSize.Value, progress, cToken);
            _logger.Debug("Update package for '" + UpdateBundlePath.Path() + "' downloaded.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to download update bundle from '" + updateLink.Url + "'", ex);
            return false;
        }
    }

    /// <summary>
    /// Requires the bundle file to exist; it does not check its hash itself.
    /// </summary>
    public async Task UpdateFromBundleAndRestartAsync(bool showRebootNotification)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(UpdateBundlePath, "UpdateBundlePath");
        if (!_fileUtils.FileExists(UpdateBundlePath))
        {
            throw new FileNotFoundException("Could not find bundle @ '" + UpdateBundlePath + "'");
        }
        // The restart is registered before installing because ForceApplicationShutdown ends the
        // running app; the arguments ask for cleanup plus one of two notification flags.
        _environmentResource.RegisterRestart("/cleanUpdate " + (showRebootNotification ? "/notifyUpdatedWithReboot" : "/notifyUpdated"));
        try
        {
            _logger.Info("Installing updated package and restarting client");
            await _packageManagerResource.UpdateAppFromPackageAsync(UpdateBundlePath, DeploymentOptions.ForceApplicationShutdown);
        }
        catch
        {
            // Undo the registration so a failed install does not restart the app with cleanup
            // arguments, then rethrow to the caller.
            _environmentResource.UnregisterRestart();
            throw;
        }
    }

    /// <summary>
    /// Each call resolves a fresh check client and disposes it once the string is read.
    /// </summary>
    private async Task<UpdateInfo> GetUpdateInfoAsync(CancellationToken cToken)
    {
        using IUpdateCheckWebClient client = _resolutionRoot.SafeGet<IUpdateCheckWebClient>();
        string updateInfoString = await client.GetStringAsync(_updateIndexUrl, cToken);
        UpdateInfo updateInfo = JsonSerializer.Deserialize<UpdateInfo>(updateInfoString, _jsonSerializerOptions);
        ValidateProvidedUpdateInfo(updateInfo, updateInfoString);
        return updateInfo;
    }

    /// <summary>
    /// Missing pieces are turned into JsonException so GetAvailableUpdateAsync treats them like a
    /// parse failure; the raw server text is included in the message.
    /// </summary>
    private void ValidateProvidedUpdateInfo(UpdateInfo info, string updateInfoString)
    {
        if (info == null)
        {
            throw new JsonException("Failed to parse provided info string to UpdateInfo\n" + updateInfoString);
        }
        if (string.IsNullOrEmpty(info.Version))
        {
            throw new JsonException($"{"UpdateInfo"} is missing {"Version"}\n{updateInfoString}");
        }
        if (info.LocalizedUpdates == null)
        {
            throw new JsonException($"{"UpdateInfo"} is missing {"LocalizedUpdates"} part\n{updateInfoString}");
        }
    }

    /// <summary>
    /// Without a bundle it only logs and leaves the settings untouched; otherwise the
    /// critical-update flag and date are reset before deletion, and a deletion error is only
    /// logged.
    /// </summary>
    public void CleanupUpdate()
    {
        if (!_fileUtils.PathExists(UpdateBundlePath))
        {
            _logger.Warn("Attempt to clean a previous update but no update file could be found @ '" + UpdateBundlePath.Path() + "'");
            return;
        }
        _logger.Debug("Concluding client update...");
        _settingsResource.CriticalUpdateAvailable = false;
        _settingsResource.CriticalUpdateAvailabilityDate = DateTime.MinValue;
        try
        {
            _logger.Debug("Deleting existing update bundle from '" + UpdateBundlePath.Path() + "'");
            _fileUtils.DeleteFile(UpdateBundlePath);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to cleanup update bundle", ex);
        }
    }

    /// <summary>
    /// False when no bundle exists, the hash differs, or any error occurs.
    /// </summary>
    public async Task<bool> VerifyDownloadedBundleAsync(UpdateLink link, CancellationToken cToken)
    {
        if (!HasLocalBundle)
        {
            return false;
        }
        try
        {
            return await IsChecksumValidAsync(UpdateBundlePath, link.Sha512, cToken);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to verify downloaded bundle", ex);
            return false;
        }
    }

    private static async Task<bool> IsChecksumValidAsync(string updateFile, string expectedSha, CancellationToken cToken)
    {
        try
        {
            using SHA512 sha = SHA512.Create();
            await using FileStream stream = File.OpenRead(updateFile);
            // BitConverter yields uppercase pairs joined by dashes, e.g. bytes 0A FF become
            // "0A-FF" then "0AFF"; the comparison ignores case, so a lowercase expected hash also
            // matches.
            string hash = BitConverter.ToString(await sha.ComputeHashAsync(stream, cToken)).Replace("-", string.Empty);
            return expectedSha.Equals(hash, StringComparison.InvariantCultureIgnoreCase);
        }
        catch (OperationCanceledException)
        {
        }
        return false;
    }
}
