/*
 * Helpers for Cloud Filter callbacks: they build the operation info used to answer a callback, and
 * they turn a callback's identifiers into one log line.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI;

public static class CFHelper
{
    private const int CORRELATION_VECTOR_VERSION_BYTE_COUNT = 1;

    /// <summary>
    /// Copies the four request identifiers from the callback so the operation answers that same
    /// request. StructSize is set to the marshaled size, which the native API expects.
    /// </summary>
    public static CF_OPERATION_INFO MakeOpInfo(CF_OPERATION_TYPE opType, in CF_CALLBACK_INFO info, IntPtr syncStatus = default)
    {
        return new CF_OPERATION_INFO
        {
            StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
            Type = opType,
            ConnectionKey = info.ConnectionKey,
            TransferKey = info.TransferKey,
            CorrelationVector = info.CorrelationVector,
            RequestKey = info.RequestKey,
            SyncStatus = syncStatus
        };
    }

    public static string DescribeRequest(this in CF_CALLBACK_INFO info)
    {
        return $"ConnectionKey: {KeyValue(info.ConnectionKey)} "
            + $"TransferKey: {KeyValue(info.TransferKey)} "
            + $"RequestKey: {KeyValue(info.RequestKey)} "
            + $"CorrelationVector: {CorrelationVectorToString(info.CorrelationVector)} "
            + $"PriorityHint: {info.PriorityHint} "
            + $"FileId: 0x{info.FileId:X} "
            + $"SyncRootFileId: 0x{info.SyncRootFileId:X} "
            + $"Volume: \"{info.VolumeDosName}\" Serial: 0x{info.VolumeSerialNumber:X8}";
    }

    /// <summary>
    /// Reinterprets a key's bits as a long for printing. Unsafe.BitCast throws unless T is exactly
    /// eight bytes.
    /// </summary>
    private static long KeyValue<T>(T key) where T : struct
    {
        return Unsafe.BitCast<T, long>(key);
    }

    private static string CorrelationVectorToString(IntPtr correlationVector)
    {
        if (correlationVector == IntPtr.Zero)
        {
            return "none";
        }

        // Skips the one version byte at the start of the buffer and reads the rest as a
        // null-terminated ANSI string.
        return Marshal.PtrToStringAnsi(correlationVector + CORRELATION_VECTOR_VERSION_BYTE_COUNT);
    }
}
