/*
 * Takes Cloud Files oplocks on a set of paths at once and holds them until disposal, reporting
 * whether any path could not be locked. CreateAsync builds an empty collection, and
 * LoadAndLockAsync then opens one OpLock per path in order, stopping at the first failure. After a
 * failure the collection releases every handle it already holds, so a failed collection holds
 * none. The IsAny helpers create a collection with delete access and dispose it on return, so they
 * only probe and keep no lock.
 */
using System;
using System.IO;
using Vanara.PInvoke;
using log4net;
using System.Collections.Generic;
using static Vanara.PInvoke.CldApi;
using TorneTor.Utils;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using TorneTor.Persistence.Registry;
using TorneTor.CloudFilterAPI.Placeholders;

namespace TorneTor.FileSystem.Util
{
    public sealed class OpLockCollection : IDisposable
    {
        /// <summary>
        /// True once any path could not be locked; by then the handles taken before that path have
        /// already been released.
        /// </summary>
        public bool LockFailed { get; private set; }
        private readonly ILog _logger = LogManager.GetLogger(typeof(OpLockCollection));
        // path -> FileOpLock
        private Dictionary<string, OpLock> _opLocks = new();

        private OpLockCollection()
        {
        }

        public void Dispose()
        {
            ReleaseAllLocks();
        }

        public void ReleaseAllLocks()
        {
            // Null marks a released collection, so a second release or a Dispose after it does
            // nothing.
            if (_opLocks == null)
                return;

            DisposeHandles();

            _opLocks.Clear();
            _opLocks = null;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Cancellation is checked before each
        /// path and surfaces as an exception, while a failure to open a lock is logged and becomes
        /// false.
        /// </summary>
        private Task<bool> LoadAndLockAsync(IEnumerable<string> files, CF_OPEN_FILE_FLAGS flags, CancellationToken cToken)
        {
            foreach (var file in files)
            {
                cToken.ThrowIfCancellationRequested();
                try
                {
                    var opLock = OpLock.Create(file, flags);
                    if (opLock.LockFailed)
                        throw new Exception("Failed to create FileOpLock");

                    // Only locks that succeeded are stored, so disposal touches only handles
                    // actually held.
                    _opLocks[file] = opLock;
                }
                catch (Exception)
                {
                    _logger.ErrorFormat("Unable to get '{1}' oplock handle on {0}", DataPathUtils.GetFullPath(file), flags);
                    return Task.FromResult(false);
                }
            }
            return Task.FromResult(true);
        }

        private void DisposeHandles()
        {
            if (_opLocks.Count == 0)
                return;

            foreach (var opLock in _opLocks)
            {
                opLock.Value.Dispose();
            }
        }

        public static async Task<OpLockCollection> CreateAsync(IEnumerable<string> lockedPaths, CF_OPEN_FILE_FLAGS flags, CancellationToken cToken)
        {
            var lockCollection = new OpLockCollection();

            try
            {
                // A cancellation or any other exception releases the locks taken so far before it
                // is rethrown to the caller.
                lockCollection.LockFailed = !await lockCollection.LoadAndLockAsync(lockedPaths, flags, cToken);
            }
            catch
            {
                lockCollection.ReleaseAllLocks();
                throw;
            }
            if (lockCollection.LockFailed)
                lockCollection.ReleaseAllLocks();

            return lockCollection;
        }

        public static async Task<bool> IsAnyChildLockedForDeleteAsync(string parentPath,  CancellationToken cToken)
        {
            parentPath = DataPathUtils.EnsureIsAbsolutePath(parentPath);
            if (!Directory.Exists(parentPath))
                return false;

            // Only files are listed, recursively, so the directories themselves get no lock; the
            // enumeration is lazy, so locking stops at the first locked file without listing the
            // rest.
            using var lockCollection = await CreateAsync(Directory.EnumerateFiles(parentPath, "*", SearchOption.AllDirectories), CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_DELETE_ACCESS, cToken);

            return lockCollection.LockFailed;
        }

        public static async Task<bool> IsAnyLockedForDeleteAsync(IEnumerable<string> paths, CancellationToken cToken)
        {
            using var lockCollection = await CreateAsync(paths, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_DELETE_ACCESS, cToken);

            return lockCollection.LockFailed;
        }

        public static async Task<bool> IsAnyLockedForDeleteAsync(IEnumerable<RegistryEntry> entries, CancellationToken cToken)
        {
            // Uses the same rule as OpLock.IsEntryEligibleForLockCheck: a placeholder that is
            // neither hydrated nor pinned is skipped and counts as unlocked.
            using var lockCollection = await CreateAsync(entries.Where(o => !Placeholder.IsPlaceholder(o.FilePath) || o.IsHydrated || o.IsPinned).Select(o => DataPathUtils.GetFullPath(o.FilePath)), CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_DELETE_ACCESS, cToken);

            return lockCollection.LockFailed;
        }
    }
}
