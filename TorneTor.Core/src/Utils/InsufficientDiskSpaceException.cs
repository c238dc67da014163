/*
 * Exception for a disk space shortfall. It derives from TemporaryException and carries the drive,
 * the requested and available byte counts, and the threshold that was applied.
 */
using System;
using TorneTor.Rest.Exceptions;

namespace TorneTor.Utils;

[Serializable]
public class InsufficientDiskSpaceException : TemporaryException
{
    public string Drive { get; init; }

    public long BytesRequested { get; init; }

    public long BytesAvailable { get; init; }

    public long MinimalSpaceThreshold { get; init; }

    /// <summary>
    /// All properties keep their defaults: a null drive and zero byte counts. The init setters let
    /// callers fill them in with an object initializer.
    /// </summary>
    public InsufficientDiskSpaceException() : base("Insufficient disk space")
    {
    }

    public InsufficientDiskSpaceException(string drive,
        long bytesRequested,
        long bytesAvailable,
        long minimalSpaceThreshold) : base(
        $"Insufficient disk space on drive {drive}. Requested {bytesRequested} bytes, but only {bytesAvailable} bytes available ({minimalSpaceThreshold}B threshold).")
    {
        Drive = drive;
        BytesRequested = bytesRequested;
        BytesAvailable = bytesAvailable;
        MinimalSpaceThreshold = minimalSpaceThreshold;
    }
}
