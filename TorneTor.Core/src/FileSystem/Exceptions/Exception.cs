/*
 * Defines the exceptions that file-system code throws, each carrying the data a catch site needs:
 * a denied action, a path, a native NTStatus, or byte counts for quota, file-size and free-space
 * limits. Four of them derive from TemporaryException and the other four from Exception. Values
 * are set in constructors or, for the byte-count types, through init-only properties.
 */
using System;
using TorneTor.Rest.Exceptions;
using Vanara.PInvoke;
using DeniedAction = TorneTor.CloudFileSystem.DeniedAction;

namespace TorneTor.FileSystem.Exceptions
{
    [Serializable]
    public class DeniedActionOperationException : Exception
    {
        /// <summary>
        /// Set only by the constructor. It tells the catcher which action was refused, as a value
        /// of the CloudFileSystem enum aliased above.
        /// </summary>
        public DeniedAction DeniedAction { get; private set; }
        
        public DeniedActionOperationException(string message, DeniedAction deniedAction) : base(message)
        {
            DeniedAction = deniedAction;
        }
    }

    [Serializable]
    public class FileSystemEntryLockedException : TemporaryException
    {
        public string Path { get; private set; }
        
        public FileSystemEntryLockedException(string message, string path) : base(message)
        {
            Path = path;
        }
    }

    [Serializable]
    public class FileSystemEntryAccessDeniedException : TemporaryException
    {
        public FileSystemEntryAccessDeniedException(string message) : base(message)
        {
        }
    }

    public class PathNotFoundException : Exception
    {
        public string Path { get; }
        
        /// <summary>
        /// The message embeds the result of a Utils helper applied to the path, while Path keeps
        /// the argument unchanged. Code that needs the real path must read the property, not the
        /// message.
        /// </summary>
        public PathNotFoundException(string path) : base($"Path not found '{TorneTor.Utils.Obfuscator.Path(path)}'")
        {
            Path = path;
        }
    }
    
    [Serializable]
    public class FileSystemOperationException : Exception
    {
        /// <summary>
        /// Vanara's NTStatus lets callers branch on the native status code instead of parsing the
        /// message text.
        /// </summary>
        public NTStatus Status { get; private set; }
        
        public FileSystemOperationException(string message, NTStatus status) : base(message)
        {
            Status = status;
        }
    }

    [Serializable]
    public class DiskSpaceQuotaExceededException : TemporaryException
    {
        public long BytesRequested { get; init; }

        public long TotalBytesUsed { get; init; }

        public long DiskSpaceQuota { get; init; }

        /// <summary>
        /// Leaves all three counts at zero and uses a fixed message. The init-only properties can
        /// still be filled through an object initializer.
        /// </summary>
        public DiskSpaceQuotaExceededException() : base("Disk space quota exceeded")
        {
        }

        /// <summary>
        /// Example: (500, 9500, 10000) gives "Requested 500 additional bytes, but 9500 bytes are
        /// already occupied by the client. (10000B quota set)."
        /// </summary>
        public DiskSpaceQuotaExceededException(
            long bytesRequested, long totalBytesUsed, long diskSpaceQuota)
            : base($"Disk space quota exceeded. Requested {bytesRequested} additional bytes, but {totalBytesUsed} bytes are already occupied by the client. ({diskSpaceQuota}B quota set).")
        {
            BytesRequested = bytesRequested;
            TotalBytesUsed = totalBytesUsed;
            DiskSpaceQuota = diskSpaceQuota;
        }
    }
    
    [Serializable]
    public class FileSizeLimitExceededException : Exception
    {
        public long BytesRequested { get; init; }

        public long FileSizeLimit { get; init; }

        /// <summary>
        /// innerException defaults to null, so the cause is optional.
        /// </summary>
        public FileSizeLimitExceededException(long bytesRequested, long fileSizeLimit, Exception innerException = null) 
            : base($"Required {bytesRequested}B exceed the specified file size limit of {fileSizeLimit}B", innerException)
        {
            BytesRequested = bytesRequested;
            FileSizeLimit = fileSizeLimit;
        }
    }

    [Serializable]
    public class InsufficientDiskSpaceException : TemporaryException
    {
        public string Drive { get; init; }

        public long BytesRequested { get; init; }

        public long BytesAvailable { get; init; }

        public long MinimalSpaceThreshold { get; init; }

        public InsufficientDiskSpaceException()
            : base("Insufficient disk space")
        {
        }

        /// <summary>
        /// Example: ("C:", 2000, 1500, 100) gives "Insufficient disk space on drive C:. Requested
        /// 2000 bytes, but only 1500 bytes available (100B threshold)."
        /// </summary>
        public InsufficientDiskSpaceException(string drive, long bytesRequested, long bytesAvailable, long minimalSpaceThreshold, Exception innerException = null) 
            : base($"Insufficient disk space on drive {drive}. Requested {bytesRequested} bytes, but only {bytesAvailable} bytes available ({minimalSpaceThreshold}B threshold).", innerException)
        {
            Drive = drive;
            BytesRequested = bytesRequested;
            BytesAvailable = bytesAvailable;
            MinimalSpaceThreshold = minimalSpaceThreshold;
        }
    }
}
