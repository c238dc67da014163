// Stand-in for the host's part of the Cloud Filter API (the cloud filter driver and cldapi.dll
// raising callbacks), which does not exist here. Not part of Vanara: this is the side Windows plays.
// A test or tool calls it to do what Explorer does when a user opens a folder or a file under a
// connected sync root: it finds the connection whose root contains the path (CfConnectSyncRoot),
// builds CF_CALLBACK_INFO and CF_CALLBACK_PARAMETERS and invokes the registered callback
// synchronously, on the calling thread. The callback answers through CfExecute, which the stand-in
// carries out on the local file system (see CldApi.Functions.cs).
//
// CF_CALLBACK_INFO as built here:
// - ConnectionKey of the root; a fresh TransferKey and RequestKey per raised callback.
// - VolumeDosName and NormalizedPath split the full path the way Windows does: the volume's DOS
//   name ("C:") and the path below it ("\Users\me\Sync\a.txt"). Where the volume root is "/", the
//   DOS name is empty and NormalizedPath is the full path, so Path.GetFullPath(NormalizedPath)
//   gives the full path on both.
// - FileIdentity: the identity the placeholder was created with (CfCreatePlaceholders or
//   TRANSFER_PLACEHOLDERS through this stand-in), looked up by full path; empty (zero, 0) for a
//   path the stand-in did not create (e.g. the sync root itself, or a moved file).
// - ProcessInfo: this process (its image path, command line, id and session), standing for the
//   program that opened the path. CorrelationVector zero, PriorityHint 0, file ids 0.

using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

/// <summary>The host's part: raises Cloud Filter callbacks for paths under a connected sync root.</summary>
public static class CldApiHost
{
    /// <summary>What happened while a raised callback ran.</summary>
    public sealed class TransferReport
    {
        private long _bytesWritten;
        private int _placeholdersCreated;
        private int _operations;

        /// <summary>False when no connected root contains the path or it registered no callback of that type.</summary>
        public bool CallbackInvoked { get; internal set; }

        /// <summary>The callback type that was raised.</summary>
        public CldApi.CF_CALLBACK_TYPE CallbackType { get; internal set; }

        /// <summary>Number of CfExecute calls the callback made for this transfer.</summary>
        public int Operations => _operations;

        /// <summary>CompletionStatus of the last CfExecute; null when the callback never called CfExecute.</summary>
        public NTStatus? LastCompletionStatus { get; private set; }

        /// <summary>Placeholders created by TRANSFER_PLACEHOLDERS.</summary>
        public int PlaceholdersCreated => _placeholdersCreated;

        /// <summary>Bytes written by TRANSFER_DATA.</summary>
        public long BytesWritten => Interlocked.Read(ref _bytesWritten);

        /// <summary>True when the callback answered with RESTART_HYDRATION.</summary>
        public bool Restarted { get; internal set; }

        internal void Acknowledge(NTStatus status)
        {
            Interlocked.Increment(ref _operations);
            LastCompletionStatus = status;
        }

        internal void AddBytes(long count) => Interlocked.Add(ref _bytesWritten, count);

        internal void AddPlaceholder() => Interlocked.Increment(ref _placeholdersCreated);
    }

    /// <summary>Raises FETCH_PLACEHOLDERS for a directory, as when a user lists it (pattern "*").</summary>
    public static TransferReport RaiseFetchPlaceholders(string directoryPath)
    {
        var parameters = new CldApi.CF_CALLBACK_PARAMETERS
        {
            FetchPlaceholders = new CldApi.CF_CALLBACK_PARAMETERS.FETCHPLACEHOLDERS
            {
                Flags = CldApi.CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS.CF_CALLBACK_FETCH_PLACEHOLDERS_FLAG_NONE,
                Pattern = "*"
            }
        };
        return Raise(directoryPath, CldApi.CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS, in parameters);
    }

    /// <summary>Raises FETCH_DATA for a byte range of a file, as when a user reads it; nothing optional is offered.</summary>
    public static TransferReport RaiseFetchData(string filePath, long offset, long length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var parameters = new CldApi.CF_CALLBACK_PARAMETERS
        {
            FetchData = new CldApi.CF_CALLBACK_PARAMETERS.FETCHDATA
            {
                Flags = CldApi.CF_CALLBACK_FETCH_DATA_FLAGS.CF_CALLBACK_FETCH_DATA_FLAG_NONE,
                RequiredFileOffset = offset,
                RequiredLength = length,
                OptionalFileOffset = offset + length,
                OptionalLength = 0,
                LastDehydrationTime = 0,
                LastDehydrationReason = CldApi.CF_CALLBACK_DEHYDRATION_REASON.CF_CALLBACK_DEHYDRATION_REASON_NONE
            }
        };
        return Raise(filePath, CldApi.CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, in parameters);
    }

    /// <summary>
    /// Raises any callback type for a path with the given parameters (e.g. NOTIFY_DELETE or
    /// NOTIFY_RENAME), invoking the registered callback synchronously.
    /// </summary>
    public static TransferReport Raise(string path, CldApi.CF_CALLBACK_TYPE callbackType, in CldApi.CF_CALLBACK_PARAMETERS parameters)
    {
        var report = new TransferReport { CallbackType = callbackType };
        var fullPath = CldApiState.NormalizeOrNull(path) ?? throw new ArgumentException("Not a usable path.", nameof(path));

        var connection = CldApiState.FindConnection(fullPath);
        var callback = connection?.Table.FirstOrDefault(r => r.Type == callbackType && r.Callback != null).Callback;
        if (connection == null || callback == null)
        {
            return report;
        }

        var transferKey = CldApiState.NextKey();
        CldApiState.Transfers[transferKey] = new CldApiState.Transfer(connection.Key, fullPath, callbackType, report);

        var identity = CldApiState.Identities.TryGetValue(fullPath, out var bytes) ? bytes : null;
        var identityPtr = IntPtr.Zero;
        var processInfoPtr = IntPtr.Zero;
        try
        {
            if (identity is { Length: > 0 })
            {
                identityPtr = Marshal.AllocHGlobal(identity.Length);
                Marshal.Copy(identity, 0, identityPtr, identity.Length);
            }

            processInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<CldApi.CF_PROCESS_INFO>());
            Marshal.StructureToPtr(CurrentProcessInfo(), processInfoPtr, false);

            var (volumeDosName, normalizedPath) = SplitVolume(fullPath);
            var info = new CldApi.CF_CALLBACK_INFO
            {
                ConnectionKey = new CldApi.CF_CONNECTION_KEY(connection.Key),
                TransferKey = new CldApi.CF_TRANSFER_KEY(transferKey),
                RequestKey = new CldApi.CF_REQUEST_KEY(CldApiState.NextKey()),
                VolumeDosName = volumeDosName,
                VolumeSerialNumber = 0,
                NormalizedPath = normalizedPath,
                SyncRootFileId = 0,
                FileId = 0,
                FileIdentity = identityPtr,
                FileIdentityLength = identityPtr == IntPtr.Zero ? 0u : (uint)identity!.Length,
                PriorityHint = 0,
                CorrelationVector = IntPtr.Zero,
                ProcessInfo = processInfoPtr,
            };

            report.CallbackInvoked = true;
            callback(in info, in parameters);
            return report;
        }
        finally
        {
            // The transfer key stays valid until the root is disconnected, so an answer that
            // arrives after the callback returned is still carried out.
            if (processInfoPtr != IntPtr.Zero)
            {
                Marshal.DestroyStructure<CldApi.CF_PROCESS_INFO>(processInfoPtr);
                Marshal.FreeHGlobal(processInfoPtr);
            }
            if (identityPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(identityPtr);
            }
        }
    }

    /// <summary>Splits a full path into the volume's DOS name ("C:", or "" for "/") and the path below it.</summary>
    private static (string VolumeDosName, string NormalizedPath) SplitVolume(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath) ?? string.Empty;
        var volume = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return (volume, fullPath.Substring(volume.Length));
    }

    private static CldApi.CF_PROCESS_INFO CurrentProcessInfo()
    {
        using var process = Process.GetCurrentProcess();
        return new CldApi.CF_PROCESS_INFO
        {
            ProcessId = (uint)Environment.ProcessId,
            ImagePath = Environment.ProcessPath ?? string.Empty,
            CommandLine = Environment.CommandLine,
            SessionId = (uint)process.SessionId,
        };
    }
}
