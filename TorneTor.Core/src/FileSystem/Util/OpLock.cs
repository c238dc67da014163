using System;
using System.IO;
using Vanara.PInvoke;
using TorneTor.CloudFilterAPI.Placeholders;
using log4net;
using static Vanara.PInvoke.CldApi;
using TorneTor.Utils;
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Util
{
    /// <summary>
    /// Wraps a Cloud Files oplock handle; the handle is released on dispose, and other openers may
    /// break the lock while it is held.
    /// </summary>
    public sealed class OpLock : IDisposable
    {
        private readonly CF_OPEN_FILE_FLAGS _opLockFlags;
        private SafeHCFFILE _cfLockHandle;
        private readonly string _lockedPath;
        private bool _notFound = false;

        /// <summary>
        /// Throws once released, and is also null when the path did not exist or the open failed.
        /// </summary>
        public SafeHCFFILE Handle => _cfLockHandle ?? throw new ObjectDisposedException("Handle has been closed");

        /// <summary>
        /// LockResult stays at its default success value when the path is missing, so NotFound must
        /// be checked separately.
        /// </summary>
        public bool LockFailed => LockResult.Failed;
        public bool NotFound => _notFound;

        public HRESULT LockResult { get; private set; }

        private readonly ILog _logger = LogManager.GetLogger(typeof(OpLock));

        private OpLock(string lockedPath, CF_OPEN_FILE_FLAGS opLockFlags)
        {
            _lockedPath = DataPathUtils.EnsureIsAbsolutePath(lockedPath);
            _opLockFlags = opLockFlags;
        }

        public void Dispose()
        {
            ReleaseLock();
        }

        private void ReleaseLock()
        {
            if (_cfLockHandle == null) // out of order dispose
                return;

            // Nulling the handle makes a second Dispose a no-op.
            _cfLockHandle.Dispose(); _cfLockHandle = null;
        }

        private void LoadAndLock()
        {
            // A missing path is recorded as NotFound and no open is attempted, so LockFailed stays
            // false.
            if (!File.Exists(_lockedPath) && !Directory.Exists(_lockedPath))
            {
                _notFound = true;
                return;
            }

            // A failing open is logged but does not throw; callers must inspect LockFailed.
            LockResult = CfOpenFileWithOplock(_lockedPath, _opLockFlags, out _cfLockHandle);

            if (LockResult.Failed)
            {
                _logger.Error($"Failed to create oplock on {Obfuscator.Path(_lockedPath)}: {LockResult}");
            }
        }

        public static OpLock Create(string path, CF_OPEN_FILE_FLAGS flags = CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            var lockSession = new OpLock(path, flags);
            lockSession.LoadAndLock();
            return lockSession;
        }

        /// <summary>
        /// Acquires an exclusive lock for deleting the file (open all other accesses to the file)
        /// If a child file is also locked by an existing handle the current lock operation will fail
        /// If the folder or any child file is already opened or locked the LockFailed property will be true
        /// The lock session should be closed and disposed immediately after the delete operation or operation has failed
        /// </summary>
        /// <param name="path"></param>
        /// <returns> new lock session instance</returns>
        public static OpLock LockDelete(string path)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            var lockSession = new OpLock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_DELETE_ACCESS);
            lockSession.LoadAndLock();
            return lockSession;
        }

        public static OpLock LockExclusive(string path)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            var lockSession = new OpLock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE);
            lockSession.LoadAndLock();
            return lockSession;
        }

        public static bool IsLockedForWrite(string path)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;

            using var lockSession = new OpLock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS);
            lockSession.LoadAndLock();
            // Any path that cannot be opened with write access counts as locked, whatever the
            // reason for the failure.
            return lockSession.LockFailed;
        }
        public static bool IsEntryLockedForWrite(RegistryEntry entry)
        {
            if (!IsEntryEligibleForLockCheck(entry))
                return false;

            return IsLockedForWrite(entry.FilePath);
        }

        public static bool IsLockedForDelete(string path)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;

            using var lockSession = new OpLock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_DELETE_ACCESS);
            lockSession.LoadAndLock();
            return lockSession.LockFailed;
        }
        public static bool IsEntryLockedForDelete(RegistryEntry entry)
        {
            if (!IsEntryEligibleForLockCheck(entry))
                return false;

            return IsLockedForDelete(entry.FilePath);
        }

        public static bool IsLockedForExclusive(string path)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;

            using var lockSession = new OpLock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE);
            lockSession.LoadAndLock();
            return lockSession.LockFailed;
        }
        public static bool IsEntryLockedForExclusive(RegistryEntry entry)
        {
            if (!IsEntryEligibleForLockCheck(entry))
                return false;

            return IsLockedForExclusive(entry.FilePath);
        }

        ///<remarks>
        /// From Cloud Files API : 
        /// If the user has unhydrated the directory, the CF_OPEN_FILE_FLAG_EXCLUSIVE open will cause
        /// the platform to check if the directory needs to be re-hydrated ("hollow directories"). If the 
        /// "sparse root" is set, the directory will be re-hydrated and converted into a ::placeholder. If it is not,
        /// a directory placeholder/hollow directory will be left exactly as it is (with no obligation for the 
        /// platform to re-hydrate it in the future). The recommended method for handling "empty" files/directories
        /// is to set the "sparse root" on all those entries.
        ///</remarks>
        private static bool IsEntryEligibleForLockCheck(RegistryEntry entry)
        {
            // Dehydrated placeholders that are not pinned are skipped, so an exclusive open cannot
            // make the platform rehydrate them.
            return entry != null
                && (
                !Placeholder.IsPlaceholder(entry.FilePath) || entry.IsHydrated || entry.IsPinned
                );
        }
    }
}
