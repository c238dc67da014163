/*
 * Turns a CustomPlaceholderStateInfo flag set into an ordered array of shell storage-provider
 * properties, one per set state, each with the state's numeric id, a formatted tooltip and an icon
 * path. It then writes that array onto an existing file or folder and notifies Explorer. Writes
 * run through the COM dispatching service, skip missing, hidden and system items, and log failures
 * instead of throwing. PrepareCustomStates checks up front that every IconStatus value except OK
 * and int.MinValue has an icon mapping and resource messages, so gaps in the setup fail early
 * rather than during each write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Common.Utils;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.PInvoke;
using TorneTor.Resources;
using TorneTor.Service;
using TorneTor.Service.Dispatching;
using TorneTor.Utils;
using log4net;
using Vanara.Extensions;
using Vanara.PInvoke;
using Windows.Storage;
using Windows.Storage.Provider;
using FileAttributes = System.IO.FileAttributes;

namespace TorneTor.CloudFilterAPI.Shell;

public sealed class CustomPlaceholderState : ICustomPlaceholderState
{
    /// <summary>
    /// Resource keys are built as prefix + file_ or folder_ + lowercased enum name, so ERROR on a
    /// folder is looked up as "CustomPlaceholderStatusName_folder_error".
    /// </summary>
    private const string RESOURCE_STATE_NAME_PREFIX = "CustomPlaceholderStatusName_";
    private const string RESOURCE_STATE_NAME_FOLDER_KEYWORD = "folder_";
    private const string RESOURCE_STATE_NAME_FILE_KEYWORD = "file_";

    /// <summary>
    /// Ordering in which custom states should be applied and sent to shell.
    /// </summary>
    /// <remarks>Since there's the priority register key, Sync Status Column will use this order and OR the states.
    /// </remarks>
    private static readonly List<IconStatus> _syncStatusOrder = new(10)
    {
        IconStatus.SYNCINITIAL,
        IconStatus.ERROR,
        IconStatus.CONFLICT,
        IconStatus.PRIVATE,
        IconStatus.ORGANIZATION,
        IconStatus.PENDINGDELETE,
        IconStatus.PIN,
        IconStatus.SYNCDOWNLOAD,
        IconStatus.SYNCWAITING,
        IconStatus.OFFLINE
    };

    /// <summary>
    /// Receives the finished property array; injected so the static WinRT call can be replaced.
    /// </summary>
    private readonly IStorageProviderItemPropertiesWrapper _fileStatePropertySetter;
    /// <summary>
    /// Both public setters hand their work to this service's DispatchAsync instead of calling
    /// DoSetStatesAsync directly.
    /// </summary>
    private readonly ICOMDispatchingService _comDispatching;
    private readonly ILog _logger = LogManager.GetLogger(typeof(CustomPlaceholderState));

    public CustomPlaceholderState(IStorageProviderItemPropertiesWrapper fileStatePropertySetter, ICOMDispatchingService comDispatching)
    {
        _fileStatePropertySetter = fileStatePropertySetter;
        _comDispatching = comDispatching;
    }

    /// <summary>
    /// Throws InvalidCustomStateSetupException on the first state without an icon or message, so
    /// calling it at startup exposes a broken resource setup before any placeholder is touched.
    /// </summary>
    public void PrepareCustomStates()
    {
        TestCustomStates();
    }

    /// <inheritdoc/>
    public Task SetFileStatesAsync(CustomPlaceholderStateInfo status, string placeHolderPath, CancellationToken cToken)
    {
        // The file and folder variants differ only in isFile, which selects the existence check,
        // the StorageFile/StorageFolder lookup and the file_/folder_ message keys.
        return _comDispatching.DispatchAsync(token => DoSetStatesAsync(status, placeHolderPath, isFile: true, token), cToken);
    }

    /// <inheritdoc/>
    public Task SetFolderStatesAsync(CustomPlaceholderStateInfo status, string placeHolderPath, CancellationToken cToken)
    {
        return _comDispatching.DispatchAsync(token => DoSetStatesAsync(status, placeHolderPath, isFile: false, token), cToken);
    }

    /// <summary>
    /// Runs inside the dispatcher; the token is the one DispatchAsync passes to the lambda.
    /// </summary>
    private async Task DoSetStatesAsync(CustomPlaceholderStateInfo status, string placeholderPath, bool isFile, CancellationToken cToken)
    {
        try
        {
            placeholderPath = DataPathUtils.EnsureIsAbsolutePath(placeholderPath);
            // Because && binds tighter than ||, this reads as a file expected but absent, or a
            // folder expected but absent; a path that exists as the other kind is also skipped.
            if (isFile && !File.Exists(placeholderPath) || !isFile && !Directory.Exists(placeholderPath))
            {
                _logger.DebugFormat("File or directory not found '{0}'. Will not update placeholder states.", placeholderPath.Path());
                return;
            }

            // Skip those files in advance to avoid an exception from COM object
            var attributes = File.GetAttributes(placeholderPath);

            if (attributes.HasFlag(FileAttributes.Hidden) || attributes.HasFlag(FileAttributes.System))
            {
                _logger.DebugFormat(
                    "File or directory '{0}' is either hidden or marked as system file. Will not update placeholder states.",
                    placeholderPath.Path());
                return;
            }

            // isFile decides whether a StorageFile or a StorageFolder is resolved; the property
            // setter accepts either as IStorageItem.
            IStorageItem storageItem = isFile
                ? await WinRTUtils.GetStorageFileAsync(placeholderPath, cToken)
                : await WinRTUtils.GetStorageFolderAsync(placeholderPath, cToken);

            // If Status holds only OK or int.MinValue, the array is empty and is still passed to
            // SetAsync.
            var propertiesToSet = StateInfoToStorageProperties(status, isFile);
            await _fileStatePropertySetter.SetAsync(storageItem, propertiesToSet, cToken);

            // Must be done so that the Shell observes our changes and also updates descending/ascending entries
            NativeExplorerApiInteraction.NotifyAttributesChanged(placeholderPath);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation from cToken, ends here and is only logged
            // with its HRESULT, so the dispatched task completes normally.
            _logger.Error($"Unexpected error while refreshing placeholder states for {placeholderPath.Path()}: " +
                          $"{HRESULT.FromException(ex)}");
        }
    }

    /// <summary>
    /// Return values are discarded; each lookup is called only so that it throws if the setup is
    /// incomplete.
    /// </summary>
    private void TestCustomStates()
    {
        foreach (IconStatus status in Enum.GetValues(typeof(IconStatus)))
        {
            // Skip global no state
            if (status == IconStatus.OK || status == (IconStatus)int.MinValue)
                continue;

            try
            {
                // GetResourceIndexForStatus throws ArgumentException for an unmapped status, and
                // GetStateActivityMessage throws InvalidOperationException for a missing resource
                // string.
                GetCustomIconResourcePathForState(status);
                if (status != IconStatus.PIN)
                {
                    // PinState tooltip will be set via Pinned flag.
                    GetStateActivityMessage(status, isFile: true);
                }

                GetStateActivityMessage(status, isFile: false);
            }
            catch (Exception ex)
            {
                // Wrapping keeps the failing status in the message, and the first bad status stops
                // the whole check.
                throw new InvalidCustomStateSetupException(status, ex);
            }
        }
    }

    /// <summary>
    /// A missing resource string throws instead of returning null, so later string.Format calls
    /// always receive a template.
    /// </summary>
    private string GetStateActivityMessage(IconStatus status, bool isFile)
    {
        string statusName = GetStatusName(status);
        string keyword = isFile ? RESOURCE_STATE_NAME_FILE_KEYWORD : RESOURCE_STATE_NAME_FOLDER_KEYWORD;
        string resourceName = RESOURCE_STATE_NAME_PREFIX + keyword + statusName;

        return Messages.ResourceManager.GetString(resourceName) ??
               throw new InvalidOperationException($"State name \"{status}\" for {keyword} was not specified in the resource file. " +
                                                   $"Expected \"{resourceName}\".");
    }

    private string GetStatusName(IconStatus status)
    {
        // Enum.GetName returns null for a value that matches no single named member, such as a
        // combination of flags, which makes this throw.
        string? name = Enum.GetName(typeof(IconStatus), status)?.ToLower();

        if (name == null)
            throw new InvalidOperationException($"No name for status {status}");

        return name;
    }

    private StorageProviderItemProperty[] StateInfoToStorageProperties(CustomPlaceholderStateInfo placeholderStateInfo, bool isFile)
    {
        // Status is treated as a flag set and split into its individual flags; OK and int.MinValue
        // are dropped because they carry no shell state.
        return placeholderStateInfo.Status.GetFlags()
                                   .Where(o => o != IconStatus.OK && o != (IconStatus)int.MinValue)
                                   .OrderBy(o =>
                                   {
                                       // OrderBy is a stable sort, so states absent from
                                       // _syncStatusOrder keep the relative order in which
                                       // GetFlags returned them.
                                       int index = _syncStatusOrder.IndexOf(o);

                                       // States that are not in _syncStatusOrder sort last. For
                                       // example, PIN|ERROR|SYNCUPLOAD is ordered ERROR
                                       // (1), PIN (6), then SYNCUPLOAD.
                                       return index != -1 ? index : int.MaxValue;
                                   })
                                   .Select(o => new StorageProviderItemProperty
                                           {
                                               Id = (int)o,
                                               Value = GetStateActivityMessageForStateInfo(o, placeholderStateInfo, isFile),
                                               IconResource = GetCustomIconResourcePathForState(o)
                                           }
                                   )
                                   .ToArray();
    }

    /// <summary>
    /// When no parameters are stored for the state, the template is formatted with no arguments, so
    /// a template that contains {0} throws FormatException, which DoSetStatesAsync then logs.
    /// </summary>
    private string GetStateActivityMessageForStateInfo(IconStatus state, CustomPlaceholderStateInfo stateInfo, bool isFile)
    {
        return string.Format(GetStateActivityMessage(state, isFile), stateInfo.GetAdditionalMessageFormatParams(state));
    }

    /// <summary>
    /// Converts a state into the icon resource path that the shell reads, using the same IconUtil
    /// helper as the rest of the client.
    /// </summary>
    private string GetCustomIconResourcePathForState(IconStatus state)
    {
        return IconUtil.GetIconResourcePath(GetResourceIndexForStatus(state));
    }

    private IconResourceIndex GetResourceIndexForStatus(IconStatus status)
    {
        // ORGANIZATION and TENANT share the TENANT icon; any status not listed throws, which is
        // what lets TestCustomStates reject unmapped states.
        return status switch
        {
            IconStatus.ORGANIZATION => IconResourceIndex.TENANT,
            IconStatus.PRIVATE => IconResourceIndex.STATE_PRIVATE,
            IconStatus.PENDINGDELETE => IconResourceIndex.STATE_PENDING_DELETE,
            IconStatus.CONFLICT => IconResourceIndex.STATE_CONFLICT,
            IconStatus.ERROR => IconResourceIndex.STATE_ERROR,
            IconStatus.SYNCINITIAL => IconResourceIndex.STATE_SYNC_INITIAL,
            IconStatus.SYNCUPLOAD => IconResourceIndex.STATE_SYNC_UPLOAD,
            IconStatus.SYNCDOWNLOAD => IconResourceIndex.STATE_SYNC_DOWNLOAD,
            IconStatus.SYNCWAITING => IconResourceIndex.STATE_SYNC_WAITING,
            IconStatus.OFFLINE => IconResourceIndex.STATE_OFFLINE,
            IconStatus.PIN => IconResourceIndex.STATE_PINNED,
            IconStatus.UNPIN => IconResourceIndex.STATE_UNPINNED,
            IconStatus.ADDED => IconResourceIndex.STATE_ADDED,
            IconStatus.ARCHIVED => IconResourceIndex.STATE_ARCHIVED,
            IconStatus.CHANGED => IconResourceIndex.STATE_CHANGED,
            IconStatus.IGNORED => IconResourceIndex.STATE_IGNORED,
            IconStatus.LOCKED => IconResourceIndex.STATE_LOCKED,
            IconStatus.LOCKED_OWNED => IconResourceIndex.STATE_LOCKED_OWNED,
            IconStatus.AUDITED => IconResourceIndex.STATE_AUDITED,
            IconStatus.EXTERNAL_LINK => IconResourceIndex.STATE_EXTERNAL_LINK,
            IconStatus.EXTERNAL_LINK_AGGREGATED => IconResourceIndex.STATE_EXTERNAL_LINK_AGGREGATED,
            IconStatus.COLLECTION => IconResourceIndex.COLLECTION,
            IconStatus.TENANT => IconResourceIndex.TENANT,
            IconStatus.SHARED => IconResourceIndex.SHARED,
            IconStatus.SYNC => IconResourceIndex.STATE_SYNC,
            _ => throw new ArgumentException($"Invalid icon status {status}", nameof(status))
        };
    }

    /// <summary>
    /// Private to this class; it only appears when PrepareCustomStates runs into an incomplete
    /// state setup.
    /// </summary>
    private class InvalidCustomStateSetupException : Exception
    {
        public InvalidCustomStateSetupException(IconStatus status, Exception innerException) : base(
            $"Invalid custom state setup for {nameof(IconStatus)} \"{status}\": {innerException.Message}", innerException)
        {
        }
    }
}
