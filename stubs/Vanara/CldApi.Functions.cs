// Stand-in for Vanara.PInvoke.CldApi (the Cloud Filter API, cldapi.dll), which is not served: the
// functions the project calls. There is no cloud filter driver here, so the stand-in works on the
// local file system and keeps its state in this process:
// - CfRegisterSyncRoot/CfUnregisterSyncRoot keep a list of registered roots (nothing is persisted).
// - CfConnectSyncRoot keeps the root path and its callback table under a new connection key, so the
//   host's part (CldApiHost) can raise FETCH_PLACEHOLDERS/FETCH_DATA callbacks for paths under it.
// - CfCreatePlaceholders and CfExecute(TRANSFER_PLACEHOLDERS) create the placeholders as ordinary
//   folders and files. A file is created at its FsMetadata.FileSize, zero-filled (sparse where the
//   file system allows), so it looks like a dehydrated placeholder of the right size; its bytes
//   arrive through CfExecute(TRANSFER_DATA), which writes Length bytes from Buffer at Offset.
//   The file identity of each created placeholder is remembered by full path and handed back in
//   CF_CALLBACK_INFO.FileIdentity when the host raises a callback for that path, as Windows does.
// - Functions taking an HFILE (CfSetPinState, CfUpdatePlaceholder, ...) have no handle to act on:
//   they answer S_OK; CfGetPlaceholderInfo answers default values.
// - CfGetPlaceholderStateFromFindData reads the placeholder state off the find data's attributes
//   and reparse tag, like Windows; an ordinary file or folder gives NO_STATES.

using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class CldApi
{
    /// <summary>IO_REPARSE_TAG_CLOUD; the cloud tags are 0x9000x01A (the x nibble varies).</summary>
    private const uint IO_REPARSE_TAG_CLOUD = 0x9000001A;
    private const uint IO_REPARSE_TAG_CLOUD_MASK = 0x0000F000;
    private const FileAttributes FILE_ATTRIBUTE_RECALL_ON_OPEN = (FileAttributes)0x00040000;
    private const FileAttributes FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = (FileAttributes)0x00400000;
    private const int COPY_CHUNK_SIZE = 81920;

    public static HRESULT CfRegisterSyncRoot(string SyncRootPath, in CF_SYNC_REGISTRATION Registration, in CF_SYNC_POLICIES Policies, CF_REGISTER_FLAGS RegisterFlags)
    {
        var root = CldApiState.NormalizeOrNull(SyncRootPath);
        if (root == null)
        {
            return HRESULT.E_INVALIDARG;
        }
        if (!Directory.Exists(root))
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_PATH_NOT_FOUND);
        }

        // Policies and RegisterFlags are ignored here, where Windows applies the policies to the
        // root. Whatever the flags, a repeated call for the same root just replaces the stored
        // registration.
        CldApiState.RegisteredRoots[root] = Registration;
        return HRESULT.S_OK;
    }

    public static HRESULT CfUnregisterSyncRoot(string SyncRootPath)
    {
        var root = CldApiState.NormalizeOrNull(SyncRootPath);
        if (root != null)
        {
            CldApiState.RegisteredRoots.TryRemove(root, out _);
        }
        return HRESULT.S_OK;
    }

    public static HRESULT CfGetSyncRootInfoByPath(string FilePath, CF_SYNC_ROOT_INFO_CLASS InfoClass, IntPtr InfoBuffer, uint InfoBufferLength, out uint ReturnedLength)
    {
        ReturnedLength = 0;
        var path = CldApiState.NormalizeOrNull(FilePath);
        // Only the basic class is answered here. Windows also answers CF_SYNC_ROOT_INFO_STANDARD
        // and CF_SYNC_ROOT_INFO_PROVIDER.
        if (path == null || InfoClass != CF_SYNC_ROOT_INFO_CLASS.CF_SYNC_ROOT_INFO_BASIC)
        {
            return HRESULT.E_INVALIDARG;
        }

        // Unlike Windows, a root that is only connected and never registered also counts here. The
        // longest matching root wins, so with roots C:\Sync and C:\Sync\Inner, the path
        // C:\Sync\Inner\a.txt resolves to C:\Sync\Inner.
        var root = CldApiState.RegisteredRoots.Keys
            .Concat(CldApiState.Connections.Values.Select(c => c.RootPath))
            .Where(r => CldApiState.IsSameOrBelow(path, r))
            .OrderByDescending(r => r.Length)
            .FirstOrDefault();
        if (root == null)
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT);
        }

        var size = (uint)Marshal.SizeOf<CF_SYNC_ROOT_BASIC_INFO>();
        if (InfoBuffer == IntPtr.Zero || InfoBufferLength < size)
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_INSUFFICIENT_BUFFER);
        }

        Marshal.StructureToPtr(new CF_SYNC_ROOT_BASIC_INFO { SyncRootFileId = CldApiState.GetFileId(root) }, InfoBuffer, false);
        ReturnedLength = size;
        return HRESULT.S_OK;
    }

    public static HRESULT CfGetPlatformInfo(out CF_PLATFORM_INFO PlatformVersion)
    {
        // No cloud filter platform here: integration number 0.
        PlatformVersion = new CF_PLATFORM_INFO { IntegrationNumber = 0 };
        return HRESULT.S_OK;
    }

    public static HRESULT CfConnectSyncRoot(string SyncRootPath, CF_CALLBACK_REGISTRATION[] CallbackTable, IntPtr CallbackContext, CF_CONNECT_FLAGS ConnectFlags, out CF_CONNECTION_KEY ConnectionKey)
    {
        ConnectionKey = default;
        var root = CldApiState.NormalizeOrNull(SyncRootPath);
        if (root == null || CallbackTable == null)
        {
            return HRESULT.E_INVALIDARG;
        }
        if (!Directory.Exists(root))
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_PATH_NOT_FOUND);
        }

        // The table ends at the first CF_CALLBACK_TYPE_NONE entry.
        var table = CallbackTable
            .TakeWhile(r => r.Type != CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE)
            .ToArray();

        lock (CldApiState.Lock)
        {
            if (CldApiState.Connections.Values.Any(c => CldApiState.PathComparer.Equals(c.RootPath, root)))
            {
                return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_ALREADY_CONNECTED);
            }

            var key = CldApiState.NextKey();
            // CallbackContext is not kept in the connection, so a callback raised through this
            // stub cannot hand it back in CF_CALLBACK_INFO.CallbackContext as Windows does.
            CldApiState.Connections[key] = new CldApiState.Connection(key, root, table, ConnectFlags);
            ConnectionKey = new CF_CONNECTION_KEY(key);
        }
        return HRESULT.S_OK;
    }

    public static HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey)
    {
        if (!CldApiState.Connections.TryRemove(ConnectionKey.Value, out _))
        {
            return HRESULT.E_INVALIDARG;
        }

        foreach (var transfer in CldApiState.Transfers.Where(t => t.Value.ConnectionKey == ConnectionKey.Value).ToList())
        {
            CldApiState.Transfers.TryRemove(transfer.Key, out _);
        }
        return HRESULT.S_OK;
    }

    public static HRESULT CfQuerySyncProviderStatus(CF_CONNECTION_KEY ConnectionKey, out CF_SYNC_PROVIDER_STATUS ProviderStatus)
    {
        if (!CldApiState.Connections.TryGetValue(ConnectionKey.Value, out var connection))
        {
            ProviderStatus = CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_DISCONNECTED;
            return HRESULT.E_INVALIDARG;
        }

        ProviderStatus = connection.Status;
        return HRESULT.S_OK;
    }

    public static HRESULT CfUpdateSyncProviderStatus(CF_CONNECTION_KEY ConnectionKey, CF_SYNC_PROVIDER_STATUS ProviderStatus)
    {
        if (!CldApiState.Connections.TryGetValue(ConnectionKey.Value, out var connection))
        {
            return HRESULT.E_INVALIDARG;
        }

        // CLEAR_FLAGS clears the reported flags: the connected provider is then idle.
        connection.Status = ProviderStatus == CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_CLEAR_FLAGS
            ? CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_IDLE
            : ProviderStatus;
        return HRESULT.S_OK;
    }

    public static HRESULT CfReportProviderProgress(CF_CONNECTION_KEY ConnectionKey, CF_TRANSFER_KEY TransferKey, long ProviderProgressTotal, long ProviderProgressCompleted)
    {
        // Only the connection key is checked. The progress values are dropped, where Windows shows
        // them in the shell.
        return CldApiState.Connections.ContainsKey(ConnectionKey.Value) ? HRESULT.S_OK : HRESULT.E_INVALIDARG;
    }

    /// <summary>
    /// Carries out an operation that answers a callback raised through <see cref="CldApiHost"/>; the
    /// transfer key names the path the callback was raised for.
    /// </summary>
    public static HRESULT CfExecute(in CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams)
    {
        if (!CldApiState.Connections.ContainsKey(OpInfo.ConnectionKey.Value)
            || !CldApiState.Transfers.TryGetValue(OpInfo.TransferKey.Value, out var transfer)
            || transfer.ConnectionKey != OpInfo.ConnectionKey.Value)
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_INVALID_REQUEST);
        }

        try
        {
            switch (OpInfo.Type)
            {
                case CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA:
                    return ExecuteTransferData(transfer, in OpParams.TransferData);

                case CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS:
                    return ExecuteTransferPlaceholders(transfer, ref OpParams.TransferPlaceholders);

                case CF_OPERATION_TYPE.CF_OPERATION_TYPE_RESTART_HYDRATION:
                    return ExecuteRestartHydration(transfer, in OpParams.RestartHydration);

                // Each ACK operation only records its status in the transfer report. This call
                // dehydrates, deletes or renames no file.
                case CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DEHYDRATE:
                    transfer.Report.Acknowledge(OpParams.AckDehydrate.CompletionStatus);
                    return HRESULT.S_OK;

                case CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE:
                    transfer.Report.Acknowledge(OpParams.AckDelete.CompletionStatus);
                    return HRESULT.S_OK;

                case CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_RENAME:
                    transfer.Report.Acknowledge(OpParams.AckRename.CompletionStatus);
                    return HRESULT.S_OK;

                default:
                    return HRESULT.E_INVALIDARG;
            }
        }
        catch (Exception e)
        {
            return HRESULT.FromException(e);
        }
    }

    private static HRESULT ExecuteTransferData(CldApiState.Transfer transfer, in CF_OPERATION_PARAMETERS.TRANSFERDATA data)
    {
        if (transfer.CallbackType != CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA)
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_INVALID_REQUEST);
        }

        transfer.Report.Acknowledge(data.CompletionStatus);
        // A failure status only reports the failure; nothing is written.
        if (data.CompletionStatus.Failed)
        {
            return HRESULT.S_OK;
        }
        // Windows requires Offset and Length to be 4 KB aligned except for a range that ends at
        // end of file. This stub accepts any range, and writing past the current end grows the
        // file.
        if (data.Offset < 0 || data.Length < 0 || (data.Length > 0 && data.Buffer == IntPtr.Zero))
        {
            return HRESULT.E_INVALIDARG;
        }

        using var file = new FileStream(transfer.Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        file.Seek(data.Offset, SeekOrigin.Begin);
        var chunk = new byte[(int)Math.Min(COPY_CHUNK_SIZE, Math.Max(1, data.Length))];
        for (long done = 0; done < data.Length;)
        {
            var count = (int)Math.Min(chunk.Length, data.Length - done);
            // IntPtr.Add takes an int offset, so done is checked. A Length above int.MaxValue
            // throws OverflowException once done passes that limit, and CfExecute turns the
            // exception into a failure HRESULT.
            Marshal.Copy(IntPtr.Add(data.Buffer, checked((int)done)), chunk, 0, count);
            file.Write(chunk, 0, count);
            done += count;
        }

        transfer.Report.AddBytes(data.Length);
        return HRESULT.S_OK;
    }

    private static HRESULT ExecuteTransferPlaceholders(CldApiState.Transfer transfer, ref CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS placeholders)
    {
        placeholders.EntriesProcessed = 0;
        if (transfer.CallbackType != CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS)
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_INVALID_REQUEST);
        }

        transfer.Report.Acknowledge(placeholders.CompletionStatus);
        if (placeholders.CompletionStatus.Failed || placeholders.PlaceholderCount == 0)
        {
            return HRESULT.S_OK;
        }
        if (placeholders.PlaceholderArray == IntPtr.Zero)
        {
            return HRESULT.E_INVALIDARG;
        }

        var entrySize = Marshal.SizeOf<CF_PLACEHOLDER_CREATE_INFO>();
        var resultOffset = Marshal.OffsetOf<CF_PLACEHOLDER_CREATE_INFO>(nameof(CF_PLACEHOLDER_CREATE_INFO.Result)).ToInt32();
        uint processed = 0;
        for (var i = 0; i < placeholders.PlaceholderCount; i++)
        {
            var entry = IntPtr.Add(placeholders.PlaceholderArray, i * entrySize);
            var info = Marshal.PtrToStructure<CF_PLACEHOLDER_CREATE_INFO>(entry);
            var result = CreatePlaceholder(transfer.Path, in info);
            // Only the Result field is written back: rewriting the whole entry would replace the
            // caller's name string.
            Marshal.WriteInt32(entry, resultOffset, (int)result);
            processed++;
            if (result.Succeeded)
            {
                transfer.Report.AddPlaceholder();
            }
        }

        placeholders.EntriesProcessed = processed;
        return HRESULT.S_OK;
    }

    private static HRESULT ExecuteRestartHydration(CldApiState.Transfer transfer, in CF_OPERATION_PARAMETERS.RESTARTHYDRATION restart)
    {
        if (transfer.CallbackType != CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA)
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_INVALID_REQUEST);
        }

        // New metadata resizes the placeholder to its new size; the host may raise FETCH_DATA again.
        if (restart.FsMetadata != IntPtr.Zero && File.Exists(transfer.Path))
        {
            var metadata = Marshal.PtrToStructure<CF_FS_METADATA>(restart.FsMetadata);
            using var file = new FileStream(transfer.Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            // Only the size is taken from the new metadata. The operation's flags and file
            // identity are not applied here.
            file.SetLength(metadata.FileSize);
        }

        transfer.Report.Restarted = true;
        return HRESULT.S_OK;
    }

    /// <summary>Creates placeholders as folders and zero-filled files of their FileSize under BaseDirectoryPath.</summary>
    public static HRESULT CfCreatePlaceholders(string BaseDirectoryPath, CF_PLACEHOLDER_CREATE_INFO[] PlaceholderArray, uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags, out uint EntriesProcessed)
    {
        EntriesProcessed = 0;
        var baseDir = CldApiState.NormalizeOrNull(BaseDirectoryPath);
        if (baseDir == null || PlaceholderArray == null || PlaceholderCount > PlaceholderArray.Length)
        {
            return HRESULT.E_INVALIDARG;
        }
        if (!Directory.Exists(baseDir))
        {
            return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_PATH_NOT_FOUND);
        }

        HRESULT firstFailure = HRESULT.S_OK;
        for (var i = 0; i < PlaceholderCount; i++)
        {
            var result = CreatePlaceholder(baseDir, in PlaceholderArray[i]);
            PlaceholderArray[i].Result = result;
            EntriesProcessed++;
            if (result.Failed)
            {
                if (CreateFlags.HasFlag(CF_CREATE_FLAGS.CF_CREATE_FLAG_STOP_ON_ERROR))
                {
                    return result;
                }
                if (firstFailure.Succeeded)
                {
                    firstFailure = result;
                }
            }
        }
        return firstFailure;
    }

    private static HRESULT CreatePlaceholder(string directory, in CF_PLACEHOLDER_CREATE_INFO info)
    {
        if (string.IsNullOrEmpty(info.RelativeFileName))
        {
            return HRESULT.E_INVALIDARG;
        }

        try
        {
            var path = Path.GetFullPath(Path.Combine(directory, info.RelativeFileName));
            if (File.Exists(path) || Directory.Exists(path))
            {
                return HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_ALREADY_EXISTS);
            }

            var metadata = info.FsMetadata;
            var isDirectory = metadata.BasicInfo.FileAttributes.HasFlag(FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY);
            // The entry's Flags are ignored and no cloud reparse point is set. A placeholder made
            // here is therefore reported as NO_STATES by CfGetPlaceholderStateFromFindData, unlike
            // one that Windows creates.
            if (isDirectory)
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                file.SetLength(Math.Max(0, metadata.FileSize));
            }

            // Only the creation and last-write times are applied. LastAccessTime, ChangeTime and
            // FileAttributes from FILE_BASIC_INFO are not, so a hidden or read-only entry is
            // created without those attributes.
            CldApiState.ApplyTimes(path, isDirectory, metadata.BasicInfo);
            CldApiState.RememberIdentity(path, info.FileIdentity, info.FileIdentityLength);
            return HRESULT.S_OK;
        }
        catch (Exception e)
        {
            return HRESULT.FromException(e);
        }
    }

    public static HRESULT CfConvertToPlaceholder(HFILE FileHandle, IntPtr FileIdentity, uint FileIdentityLength, CF_CONVERT_FLAGS ConvertFlags, out long ConvertUsn, IntPtr Overlapped)
    {
        ConvertUsn = 0;
        return HRESULT.S_OK;
    }

    public static HRESULT CfHydratePlaceholder(HFILE FileHandle, long StartingOffset, long Length, CF_HYDRATE_FLAGS HydrateFlags, IntPtr Overlapped)
    {
        return HRESULT.S_OK;
    }

    public static HRESULT CfRevertPlaceholder(HFILE FileHandle, CF_REVERT_FLAGS RevertFlags, IntPtr Overlapped)
    {
        return HRESULT.S_OK;
    }

    public static HRESULT CfSetInSyncState(HFILE FileHandle, CF_IN_SYNC_STATE InSyncState, CF_SET_IN_SYNC_FLAGS InSyncFlags, IntPtr InSyncUsn)
    {
        return HRESULT.S_OK;
    }

    public static HRESULT CfSetPinState(HFILE FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags, IntPtr Overlapped)
    {
        return HRESULT.S_OK;
    }

    public static HRESULT CfUpdatePlaceholder(HFILE FileHandle, ref CF_FS_METADATA FsMetadata, IntPtr FileIdentity, uint FileIdentityLength, CF_FILE_RANGE[] DehydrateRangeArray, uint DehydrateRangeCount, CF_UPDATE_FLAGS UpdateFlags, ref long UpdateUsn)
    {
        return HRESULT.S_OK;
    }

    /// <summary>Placeholder information for a handle; with no handle to inspect, default values.</summary>
    public static T CfGetPlaceholderInfo<T>(HFILE hFile) where T : struct
    {
        // default(T) zeroes every field. A pin state read from it is CF_PIN_STATE_UNSPECIFIED and
        // an in-sync state is CF_IN_SYNC_STATE_NOT_IN_SYNC, whatever the file is.
        return default;
    }

    /// <summary>
    /// Placeholder state from find data: a cloud reparse tag makes a placeholder, and the recall or
    /// offline attributes mark it partial. Anything else is not a placeholder.
    /// </summary>
    public static CF_PLACEHOLDER_STATE CfGetPlaceholderStateFromFindData(in WIN32_FIND_DATA FindData)
    {
        var attributes = FindData.dwFileAttributes;
        if ((int)attributes == -1)
        {
            return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_INVALID;
        }

        var tag = unchecked((uint)FindData.dwReserved0);
        if (!attributes.HasFlag(FileAttributes.ReparsePoint) || (tag & ~IO_REPARSE_TAG_CLOUD_MASK) != IO_REPARSE_TAG_CLOUD)
        {
            return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NO_STATES;
        }

        var state = CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PLACEHOLDER;
        if ((attributes & (FileAttributes.Offline | FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)) != 0)
        {
            state |= CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PARTIAL;
        }
        return state;
    }

    /// <summary>
    /// Opens the path for an oplock. Here there is nothing to lock against: the path must exist,
    /// and the handle is a token for it.
    /// </summary>
    public static HRESULT CfOpenFileWithOplock(string FilePath, CF_OPEN_FILE_FLAGS Flags, out SafeHCFFILE ProtectedHandle)
    {
        var path = CldApiState.NormalizeOrNull(FilePath);
        if (path == null)
        {
            ProtectedHandle = new SafeHCFFILE();
            return HRESULT.E_INVALIDARG;
        }
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            ProtectedHandle = new SafeHCFFILE();
            return HRESULT.HRESULT_FROM_WIN32(Directory.Exists(Path.GetDirectoryName(path))
                ? Win32Error.ERROR_FILE_NOT_FOUND
                : Win32Error.ERROR_PATH_NOT_FOUND);
        }

        // No oplock is taken and Flags are ignored, so EXCLUSIVE or WRITE_ACCESS neither blocks
        // other opens nor is checked against the file.
        ProtectedHandle = new SafeHCFFILE(path);
        return HRESULT.S_OK;
    }
}

/// <summary>The stand-in's state: registered roots, connections, transfers and identities.</summary>
internal static class CldApiState
{
    internal static readonly object Lock = new();

    internal static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    internal static readonly ConcurrentDictionary<string, CldApi.CF_SYNC_REGISTRATION> RegisteredRoots = new(PathComparer);
    internal static readonly ConcurrentDictionary<long, Connection> Connections = new();
    internal static readonly ConcurrentDictionary<long, Transfer> Transfers = new();
    internal static readonly ConcurrentDictionary<string, byte[]> Identities = new(PathComparer);

    private static long _lastKey = 0x5A5A_0000;

    internal static long NextKey() => Interlocked.Increment(ref _lastKey);

    internal sealed class Connection(long key, string rootPath, CldApi.CF_CALLBACK_REGISTRATION[] table, CldApi.CF_CONNECT_FLAGS flags)
    {
        public long Key { get; } = key;
        public string RootPath { get; } = rootPath;
        public CldApi.CF_CALLBACK_REGISTRATION[] Table { get; } = table;
        public CldApi.CF_CONNECT_FLAGS Flags { get; } = flags;
        public CldApi.CF_SYNC_PROVIDER_STATUS Status { get; set; } = CldApi.CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_IDLE;
    }

    internal sealed class Transfer(long connectionKey, string path, CldApi.CF_CALLBACK_TYPE callbackType, CldApiHost.TransferReport report)
    {
        public long ConnectionKey { get; } = connectionKey;
        public string Path { get; } = path;
        public CldApi.CF_CALLBACK_TYPE CallbackType { get; } = callbackType;
        public CldApiHost.TransferReport Report { get; } = report;
    }

    /// <summary>Full path without a trailing separator (except for a volume root); null for an unusable path.</summary>
    internal static string NormalizeOrNull(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? string.Empty;
            return full.Length > root.Length ? Path.TrimEndingDirectorySeparator(full) : full;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static bool IsSameOrBelow(string path, string root)
    {
        if (PathComparer.Equals(path, root))
        {
            return true;
        }
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    internal static Connection FindConnection(string path)
    {
        return Connections.Values
            .Where(c => IsSameOrBelow(path, c.RootPath))
            .OrderByDescending(c => c.RootPath.Length)
            .FirstOrDefault();
    }

    internal static void RememberIdentity(string path, IntPtr identity, uint length)
    {
        if (identity == IntPtr.Zero || length == 0)
        {
            Identities.TryRemove(path, out _);
            return;
        }
        var bytes = new byte[length];
        Marshal.Copy(identity, bytes, 0, bytes.Length);
        Identities[path] = bytes;
    }

    internal static void ApplyTimes(string path, bool isDirectory, Kernel32.FILE_BASIC_INFO info)
    {
        // Best effort: not every file system keeps a settable creation time.
        try
        {
            var creation = FromFileTime(info.CreationTime);
            var lastWrite = FromFileTime(info.LastWriteTime);
            if (isDirectory)
            {
                if (creation.HasValue) Directory.SetCreationTimeUtc(path, creation.Value);
                if (lastWrite.HasValue) Directory.SetLastWriteTimeUtc(path, lastWrite.Value);
            }
            else
            {
                if (creation.HasValue) File.SetCreationTimeUtc(path, creation.Value);
                if (lastWrite.HasValue) File.SetLastWriteTimeUtc(path, lastWrite.Value);
            }
        }
        catch (Exception)
        {
        }
    }

    private static DateTime? FromFileTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
    {
        var value = ((long)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime;
        if (value <= 0)
        {
            return null;
        }
        try
        {
            return DateTime.FromFileTimeUtc(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file id of a directory where the served Kernel32 can read it (a Windows host); 0 elsewhere.
    /// </summary>
    internal static long GetFileId(string path)
    {
        try
        {
            using var handle = Kernel32.CreateFile(path, Kernel32.FileAccess.FILE_READ_ATTRIBUTES, FileShare.ReadWrite | FileShare.Delete,
                null, FileMode.Open, FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS);
            if (handle.IsInvalid || !Kernel32.GetFileInformationByHandle(handle, out var info))
            {
                return 0;
            }
            return ((long)info.nFileIndexHigh << 32) | info.nFileIndexLow;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
