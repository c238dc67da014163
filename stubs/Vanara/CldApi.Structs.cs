// Stand-in for Vanara.PInvoke.CldApi (the Cloud Filter API, cfapi.h), which is not served: the
// structures, keys, callback delegate and the SafeHCFFILE handle the project uses. Members are the
// ones the project reads or writes, all as fields (the code assigns through nested structs, e.g.
// policies.Hydration.Modifier = ..., metadata.BasicInfo.X = ...). Structures the code marshals
// itself (Marshal.SizeOf/StructureToPtr/MarshalToPtr) are sequential and marshallable.
// The unions of cfapi.h (CF_CALLBACK_PARAMETERS, CF_OPERATION_PARAMETERS) are modelled as plain
// structs with one field per kind; the callback and operation structs never cross into native code
// here, because the stand-in's own functions (CldApi.Functions.cs) consume them.

using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke;

public static partial class CldApi
{
    /// <summary>The callback a sync provider registers for one CF_CALLBACK_TYPE.</summary>
    public delegate void CF_CALLBACK(in CF_CALLBACK_INFO CallbackInfo, in CF_CALLBACK_PARAMETERS CallbackParameters);

    /// <summary>An opaque 8-byte connection key, handed out by CfConnectSyncRoot.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CONNECTION_KEY : IEquatable<CF_CONNECTION_KEY>
    {
        private long Internal;

        internal CF_CONNECTION_KEY(long value) => Internal = value;

        internal long Value => Internal;

        public bool Equals(CF_CONNECTION_KEY other) => Internal == other.Internal;
        public override bool Equals(object obj) => obj is CF_CONNECTION_KEY other && Equals(other);
        public override int GetHashCode() => Internal.GetHashCode();
        public override string ToString() => $"0x{Internal:X}";
    }

    /// <summary>An opaque 8-byte key naming one transfer (one callback's work).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_TRANSFER_KEY : IEquatable<CF_TRANSFER_KEY>
    {
        private long Internal;

        internal CF_TRANSFER_KEY(long value) => Internal = value;

        internal long Value => Internal;

        public bool Equals(CF_TRANSFER_KEY other) => Internal == other.Internal;
        public override bool Equals(object obj) => obj is CF_TRANSFER_KEY other && Equals(other);
        public override int GetHashCode() => Internal.GetHashCode();
        public override string ToString() => $"0x{Internal:X}";
    }

    /// <summary>An opaque 8-byte key naming one request.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_REQUEST_KEY : IEquatable<CF_REQUEST_KEY>
    {
        private long Internal;

        internal CF_REQUEST_KEY(long value) => Internal = value;

        internal long Value => Internal;

        public bool Equals(CF_REQUEST_KEY other) => Internal == other.Internal;
        public override bool Equals(object obj) => obj is CF_REQUEST_KEY other && Equals(other);
        public override int GetHashCode() => Internal.GetHashCode();
        public override string ToString() => $"0x{Internal:X}";
    }

    /// <summary>One entry of the callback table given to CfConnectSyncRoot.</summary>
    public struct CF_CALLBACK_REGISTRATION
    {
        public CF_CALLBACK_TYPE Type;
        public CF_CALLBACK Callback;

        /// <summary>The entry that ends a callback table.</summary>
        public static readonly CF_CALLBACK_REGISTRATION CF_CALLBACK_REGISTRATION_END =
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE, Callback = null };
    }

    /// <summary>The process that caused a callback.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_PROCESS_INFO
    {
        public uint ProcessId;
        [MarshalAs(UnmanagedType.LPWStr)] public string ImagePath;
        [MarshalAs(UnmanagedType.LPWStr)] public string CommandLine;
        public uint SessionId;
    }

    /// <summary>Who and what a callback is about.</summary>
    public struct CF_CALLBACK_INFO
    {
        public CF_CONNECTION_KEY ConnectionKey;
        /// <summary>DOS name of the volume ("C:" on Windows; empty where the volume root is "/").</summary>
        public string VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public long FileId;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        /// <summary>Path of the file or directory, relative to the volume and starting with a separator.</summary>
        public string NormalizedPath;
        public CF_TRANSFER_KEY TransferKey;
        public byte PriorityHint;
        public IntPtr CorrelationVector;
        public ManagedStructPointer<CF_PROCESS_INFO> ProcessInfo;
        public CF_REQUEST_KEY RequestKey;
    }

    /// <summary>The parameters of a callback; only the member matching the callback type is meaningful.</summary>
    public struct CF_CALLBACK_PARAMETERS
    {
        public CANCEL Cancel;
        public FETCHDATA FetchData;
        public FETCHPLACEHOLDERS FetchPlaceholders;
        public DEHYDRATE Dehydrate;
        public DEHYDRATECOMPLETION DehydrateCompletion;
        public DELETE Delete;
        public RENAME Rename;

        public struct CANCEL
        {
            public CF_CALLBACK_CANCEL_FLAGS Flags;
        }

        public struct FETCHDATA
        {
            public CF_CALLBACK_FETCH_DATA_FLAGS Flags;
            public long RequiredFileOffset;
            public long RequiredLength;
            public long OptionalFileOffset;
            public long OptionalLength;
            /// <summary>FILETIME as a 64-bit value; 0 when the file was never dehydrated.</summary>
            public long LastDehydrationTime;
            public CF_CALLBACK_DEHYDRATION_REASON LastDehydrationReason;
        }

        public struct FETCHPLACEHOLDERS
        {
            public CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS Flags;
            public string Pattern;
        }

        public struct DEHYDRATE
        {
            public CF_CALLBACK_DEHYDRATE_FLAGS Flags;
            public CF_CALLBACK_DEHYDRATION_REASON Reason;
        }

        public struct DEHYDRATECOMPLETION
        {
            public CF_CALLBACK_DEHYDRATION_REASON Reason;
        }

        public struct DELETE
        {
            public CF_CALLBACK_DELETE_FLAGS Flags;
        }

        public struct RENAME
        {
            public CF_CALLBACK_RENAME_FLAGS Flags;
            public string TargetPath;
        }
    }

    /// <summary>Identifies the callback an operation (CfExecute) answers.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_OPERATION_INFO
    {
        public uint StructSize;
        public CF_OPERATION_TYPE Type;
        public CF_CONNECTION_KEY ConnectionKey;
        public CF_TRANSFER_KEY TransferKey;
        public IntPtr CorrelationVector;
        /// <summary>Pointer to a CF_SYNC_STATUS, or zero.</summary>
        public IntPtr SyncStatus;
        public CF_REQUEST_KEY RequestKey;
    }

    /// <summary>
    /// The parameters of an operation. In cfapi.h this is a union; here each kind has its own field,
    /// and <see cref="Create{T}"/> puts a nested struct into the field of its kind.
    /// </summary>
    public struct CF_OPERATION_PARAMETERS
    {
        public TRANSFERDATA TransferData;
        public RESTARTHYDRATION RestartHydration;
        public TRANSFERPLACEHOLDERS TransferPlaceholders;
        public ACKDEHYDRATE AckDehydrate;
        public ACKDELETE AckDelete;
        public ACKRENAME AckRename;

        /// <summary>Wraps one of the nested parameter structs.</summary>
        /// <exception cref="ArgumentException">T is not one of the nested parameter structs.</exception>
        public static CF_OPERATION_PARAMETERS Create<T>(T p) where T : struct
        {
            var result = new CF_OPERATION_PARAMETERS();
            switch (p)
            {
                case TRANSFERDATA v: result.TransferData = v; break;
                case RESTARTHYDRATION v: result.RestartHydration = v; break;
                case TRANSFERPLACEHOLDERS v: result.TransferPlaceholders = v; break;
                case ACKDEHYDRATE v: result.AckDehydrate = v; break;
                case ACKDELETE v: result.AckDelete = v; break;
                case ACKRENAME v: result.AckRename = v; break;
                default: throw new ArgumentException($"{typeof(T).FullName} is not a CF_OPERATION_PARAMETERS kind.", nameof(p));
            }
            return result;
        }

        public struct TRANSFERDATA
        {
            public NTStatus CompletionStatus;
            public IntPtr Buffer;
            public long Offset;
            public long Length;
        }

        public struct RESTARTHYDRATION
        {
            /// <summary>Pointer to a CF_FS_METADATA, or zero.</summary>
            public IntPtr FsMetadata;
        }

        public struct TRANSFERPLACEHOLDERS
        {
            public CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS Flags;
            public NTStatus CompletionStatus;
            public long PlaceholderTotalCount;
            /// <summary>Pointer to PlaceholderCount CF_PLACEHOLDER_CREATE_INFO entries.</summary>
            public IntPtr PlaceholderArray;
            public uint PlaceholderCount;
            /// <summary>Written by CfExecute.</summary>
            public uint EntriesProcessed;
        }

        public struct ACKDEHYDRATE
        {
            public NTStatus CompletionStatus;
        }

        public struct ACKDELETE
        {
            public NTStatus CompletionStatus;
        }

        public struct ACKRENAME
        {
            public NTStatus CompletionStatus;
        }
    }

    /// <summary>
    /// The status a provider attaches to a failed operation; the description (and device id) follow
    /// the structure in the same block, at the given offsets. All six ULONG fields of cfapi.h, since
    /// the code sizes the block with StructSize and writes at DescriptionOffset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_SYNC_STATUS
    {
        public uint StructSize;
        public uint Code;
        public uint DescriptionOffset;
        public uint DescriptionLength;
        public uint DeviceIdOffset;
        public uint DeviceIdLength;
    }

    /// <summary>File system metadata of a placeholder.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_FS_METADATA
    {
        public Kernel32.FILE_BASIC_INFO BasicInfo;
        public long FileSize;
    }

    /// <summary>A byte range of a file (used by CfUpdatePlaceholder's dehydrate ranges).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_FILE_RANGE
    {
        public long StartingOffset;
        public long Length;
    }

    /// <summary>One placeholder to create (CfCreatePlaceholders, TRANSFER_PLACEHOLDERS).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        /// <summary>Name of the file or directory, relative to the directory it is created in.</summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string RelativeFileName;
        public CF_FS_METADATA FsMetadata;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public CF_PLACEHOLDER_CREATE_FLAGS Flags;
        /// <summary>Written by the creating call: the outcome for this entry.</summary>
        public HRESULT Result;
    }

    /// <summary>Full placeholder information (CfGetPlaceholderInfo).</summary>
    public struct CF_PLACEHOLDER_STANDARD_INFO
    {
        public long OnDiskDataSize;
        public CF_PIN_STATE PinState;
        public CF_IN_SYNC_STATE InSyncState;
        public uint FileIdentityLength;
        public byte[] FileIdentity;
    }

    /// <summary>Basic placeholder information (CfGetPlaceholderInfo); the project only names the type.</summary>
    public struct CF_PLACEHOLDER_BASIC_INFO
    {
    }

    /// <summary>The identity Windows gives a sync provider registration.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_SYNC_REGISTRATION
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string ProviderName;
        [MarshalAs(UnmanagedType.LPWStr)] public string ProviderVersion;
        public Guid ProviderId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_HYDRATION_POLICY
    {
        public CF_HYDRATION_POLICY_PRIMARY Primary;
        public CF_HYDRATION_POLICY_MODIFIER Modifier;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_POPULATION_POLICY
    {
        public CF_POPULATION_POLICY_PRIMARY Primary;
        public CF_POPULATION_POLICY_MODIFIER Modifier;
    }

    /// <summary>The policies of a sync root. The sub-structs are fields, so they can be assigned through.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_SYNC_POLICIES
    {
        public uint StructSize;
        public CF_HYDRATION_POLICY Hydration;
        public CF_POPULATION_POLICY Population;
        public CF_INSYNC_POLICY InSync;
        public CF_HARDLINK_POLICY HardLink;
    }

    /// <summary>CfGetSyncRootInfoByPath, CF_SYNC_ROOT_INFO_BASIC.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_SYNC_ROOT_BASIC_INFO
    {
        public long SyncRootFileId;
    }

    /// <summary>Version information of the cloud filter platform.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_PLATFORM_INFO
    {
        public uint IntegrationNumber;
    }

    /// <summary>
    /// The handle CfOpenFileWithOplock hands out. Here it carries no operating system handle: it is
    /// a token for the path it was opened on (see CfOpenFileWithOplock), and releasing it does nothing.
    /// </summary>
    public class SafeHCFFILE : SafeHandleZeroOrMinusOneIsInvalid
    {
        private static long _lastToken;

        /// <summary>An invalid (empty) handle.</summary>
        public SafeHCFFILE() : base(true)
        {
        }

        internal SafeHCFFILE(string path) : base(true)
        {
            Path = path;
            SetHandle(new IntPtr(Interlocked.Increment(ref _lastToken)));
        }

        /// <summary>The full path the handle was opened on; null for an invalid handle.</summary>
        internal string Path { get; }

        protected override bool ReleaseHandle() => true;
    }
}
