/*
 * Gives the sync root folder the app icon by having the shell write desktop.ini, then converts
 * that file into an ignored placeholder. Nothing happens if desktop.ini already exists. The shell
 * call and the conversion run together on the COM dispatcher, after the expected create and change
 * events are registered. The conversion is retried on TemporaryException up to ten times, one
 * second apart, and gives up quietly after the last failure.
 */
using System.IO;
using System.Runtime.InteropServices;
using log4net;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using TorneTor.Localization;
using TorneTor.Resources;
using Ninject;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Dispatching;
using TorneTor.Utils;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.Shell32;

namespace TorneTor.Shell;

public class DesktopIniResource : IDesktopIniResource
{
    private const int SYNC_ROOT_DESKTOP_INI_CREATION_REATTEMPTS = 10;
    private const int SYNC_ROOT_DESKTOP_INI_CREATION_ATTEMPT_INTERVAL_SECONDS = 1;
    private const string DESKTOP_INI_FILE_NAME = "desktop.ini";
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IExpectedFileSystemEvents _expectedFileSystemEvent;
    private readonly ICOMDispatchingService _comDispatcher;
    private readonly ILog _logger = LogManager.GetLogger(typeof(DesktopIniResource));

    [Inject]
    public DesktopIniResource(IPlaceholderResource placeholderResource,
        IExpectedFileSystemEvents expectedFileSystemEvent,
        ICOMDispatchingService comDispatcher)
    {
        _placeholderResource = placeholderResource;
        _expectedFileSystemEvent = expectedFileSystemEvent;
        _comDispatcher = comDispatcher;
    }

    public async Task CreateDesktopIniInSyncRootAsync(CancellationToken cToken)
    {
        string desktopIniPath = Path.Combine(DataPathUtils.SyncBaseDir, DESKTOP_INI_FILE_NAME);
        if (File.Exists(desktopIniPath))
        {
            return;
        }

        string resourcePath = IconUtil.GetIconResourcePath();
        // Our own create and change of desktop.ini are registered as expected before the shell
        // writes the file, so the file watcher does not sync them as user edits.
        _expectedFileSystemEvent.Expect(new FileSystemEvent(FileSystemEventType.CREATED, desktopIniPath, null,
            EFileSystemEventTarget.FILE));
        _expectedFileSystemEvent.Expect(new FileSystemEvent(FileSystemEventType.CHANGED, desktopIniPath, null,
            EFileSystemEventTarget.FILE));

        await _comDispatcher.DispatchAsync(async token =>
        {
            // The negative index follows the shell convention where a negative icon index selects
            // an icon by resource ID rather than by position in the file.
            SetFolderIcon(DataPathUtils.SyncBaseDir, resourcePath, -(int)IconResourceIndex.APP,
                FCS.FCS_READ | FCS.FCS_FORCEWRITE);
            await PrepareDesktopIniAsync(desktopIniPath, token);
        }, cToken);
    }

    private void SetFolderIcon(string folderPath, string resourcePath, int resourceIndex, FCS flags)
    {
        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException($"Directory '{folderPath}' does not exist");
        }

        // dwSize must hold the struct size, and the mask limits the call to the icon file and
        // index, leaving other folder settings as they are.
        SHFOLDERCUSTOMSETTINGS FolderSettings = new()
        {
            dwSize = (uint) Marshal.SizeOf<SHFOLDERCUSTOMSETTINGS>(),
            dwMask = FOLDERCUSTOMSETTINGSMASK.FCSM_ICONFILE,
            pszIconFile = new StrPtrAuto(resourcePath),
            iIconIndex = resourceIndex
        };

        HRESULT setResult = SHGetSetFolderCustomSettings(ref FolderSettings, folderPath, flags);
        // A failing HRESULT becomes an exception, so PrepareDesktopIniAsync is not reached.
        setResult.ThrowIfFailed();
    }

    private async Task PrepareDesktopIniAsync(string desktopIniPath, CancellationToken cToken)
    {
        // If the shell call wrote no desktop.ini, there is nothing to convert.
        if (!File.Exists(desktopIniPath))
        {
            return;
        }

        int currentAttempt = 0;
        while (currentAttempt < SYNC_ROOT_DESKTOP_INI_CREATION_REATTEMPTS)
        {
            try
            {
                // We want the desktop.ini to be visible (so opted-out from MobilePCOnly) since we would not otherwise not
                // be able to influence the folder icon!
                await _placeholderResource.CreateIgnoredPlaceholderAsync(desktopIniPath, cToken, false);
                break;
            }
            catch (TemporaryException)
            {
                // currentAttempt is logged before it is incremented, so the ten failures log as
                // Attempt 0/10 through 9/10.
                _logger.Warn(
                    $"Ignored placeholder conversion on desktop.ini for sync root failed (Attempt {currentAttempt}/{SYNC_ROOT_DESKTOP_INI_CREATION_REATTEMPTS}). Will try again.");
                currentAttempt++;
                // The delay observes cancellation, so a cancelled token ends the retries with
                // OperationCanceledException. Exceptions other than TemporaryException are not
                // caught and end the loop at once.
                await Task.Delay(TimeSpan.FromSeconds(SYNC_ROOT_DESKTOP_INI_CREATION_ATTEMPT_INTERVAL_SECONDS),
                    cToken);
            }
        }
    }
}
