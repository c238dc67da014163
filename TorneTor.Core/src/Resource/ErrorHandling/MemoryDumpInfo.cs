/*
 * Takes a best-effort snapshot of machine and process memory for error reports; Collect returns
 * null instead of throwing if any reading fails.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Microsoft.VisualBasic.Devices;

namespace TorneTor.Resource.ErrorHandling;

public record MemoryDumpInfo
{
    public ulong TotalMemoryInB { get; init; }

    public ulong AvailableMemoryInB { get; init; }

    public ulong UsedMemoryTotalInB { get; init; }

    /// <remarks>Private Memory Size</remarks>
    public long UsedMemoryAppInB { get; init; }

    public long PeakMemoryAppInB { get; init; }

    public static MemoryDumpInfo? Collect()
    {
        try
        {
            var computerInfo = new ComputerInfo();
            var totalMemory = computerInfo.TotalPhysicalMemory;
            var availableMemory = computerInfo.AvailablePhysicalMemory;

            using var process = Process.GetCurrentProcess();
            // Used total is derived, for example 16 GiB total and 4 GiB available gives 12 GiB
            // used; PeakMemoryAppInB holds the peak working set, not peak private memory.
            return new MemoryDumpInfo
            {
                TotalMemoryInB = totalMemory,
                AvailableMemoryInB = availableMemory,
                UsedMemoryTotalInB = totalMemory - availableMemory,
                UsedMemoryAppInB = process.PrivateMemorySize64,
                PeakMemoryAppInB = process.PeakWorkingSet64
            };
        }
        catch
        {
            return null;
        }
    }
}
