/*
 * Keeps a table of file system events the client expects its own file operations to raise, so that
 * they can be filtered out of the watcher's batches. Each expectation is keyed by the lowercased
 * concatenation of event type, absolute path and absolute new path, and holds one timestamp per
 * Expect call. FilterExpectedEvents drops each incoming event whose key still has an occurrence
 * and consumes the oldest one through Remove. It then calls ClearExpected, which discards
 * occurrences older than the configured processing delay and any entries left empty. The move
 * helpers turn a move into the events it produces, depending on whether its source and destination
 * lie in the sync directory.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Resource;
using TorneTor.Resource.Settings;
using TorneTor.Utils;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorneTor.FileSystem.Local
{
    public class ExpectedFileSystemEvents : IExpectedFileSystemEvents
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ExpectedFileSystemEvents));

        private readonly IConstantsResource _constantsResource;
        private readonly ITimeResource _timeResource;

        /// <summary>
        /// If Disabled is true, no events are added as expected and ignored.
        /// Use this, when there should be no events raised by the client.
        /// This happens during initial sync.
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// Volatile because ClearExpected replaces the whole dictionary under the lock, while
        /// Expects, EventCount and HasExpected read it without the lock and so see either the old
        /// or the new instance.
        /// </summary>
        private volatile ConcurrentDictionary<string, ExpectedEvent> _expectedEvents = new ConcurrentDictionary<string, ExpectedEvent>();
        /// <summary>
        /// Serializes Expect, Remove and ClearExpected so an occurrence is never added to an entry
        /// that Remove is deleting or to a dictionary that ClearExpected is replacing, and the
        /// dictionary is not swapped between Remove's lookup and its delete.
        /// </summary>
        private readonly Lock _lock = new Lock();

        public ExpectedFileSystemEvents(IConstantsResource constantsResource, ITimeResource timeResource)
        {
            _constantsResource = constantsResource;
            _timeResource = timeResource;
        }

        public void ExpectCreated(string path)
        {
            Expect(FileSystemEventType.CREATED, path);
        }

        public void ExpectChanged(string path)
        {
            Expect(FileSystemEventType.CHANGED, path);
        }

        public void ExpectRenamed(string path, string newPath)
        {
            Expect(FileSystemEventType.RENAMED, path, newPath);
        }

        public void ExpectDeleted(string path)
        {
            Expect(FileSystemEventType.DELETED, path);
        }

        public void ExpectAttributeChanged(string path)
        {
            Expect(FileSystemEventType.ATTRIBUTE_CHANGED, path);
        }

        public void Expect(FileSystemEventType type, string path, string newPath)
        {
            Expect(new FileSystemEvent(type, path, newPath));
        }

        public void Expect(FileSystemEventType type, string path)
        {
            Expect(type, path, null);
        }

        /// <summary>
        /// Registers one more occurrence of the event, and repeated calls with the same key stack
        /// up: three ExpectChanged calls on one path absorb three matching CHANGED events.
        /// </summary>
        public void Expect(FileSystemEvent fsEvent)
        {
            if (Disabled)
            {
                return;
            }

            var eventPath = DataPathUtils.EnsureIsAbsolutePath(fsEvent.Path);
            var eventNewPath = DataPathUtils.EnsureIsAbsolutePath(fsEvent.NewPath);
            _logger.Debug($"Expecting file system event of type {fsEvent.Type} on {Obfuscator.Path(eventPath)} {(eventNewPath != null ? "-> " + Obfuscator.Path(eventNewPath) : "")}");
            // The key ignores case, and a null new path adds nothing to it, so CREATED with no new
            // path becomes "created" followed by the lowercased path. Expects, EventCount and
            // Remove build the key the same way, and all of them must stay in step.
            var eventKey = (fsEvent.Type + eventPath + eventNewPath).ToLower();
            using (_lock.EnterScope())
            {
                var expectedEvent = AddOrGetExpectedEvent(eventKey);
                expectedEvent.AddEventOccurrence();
            }
        }

        private ExpectedEvent AddOrGetExpectedEvent(string eventKey)
        {
            // The entry's timeout is the FileSystemEventProcessingDelay value read when the key is
            // first added, not when later occurrences are recorded.
            return _expectedEvents.GetOrAdd(eventKey, _ => new ExpectedEvent(_constantsResource.FileSystemEventProcessingDelay, _timeResource));
        }

        public bool Expects(FileSystemEvent fsEvent)
        {
            return ExpectsOnPath(fsEvent.Type, fsEvent.Path, fsEvent.NewPath);
        }

        public bool ExpectsOnPath(FileSystemEventType eventType, string path)
        {
            return ExpectsOnPath(eventType, path, null);
        }

        /// <summary>
        /// True only when the key exists and still has at least one occurrence. Disabled is not
        /// consulted, so expectations recorded before disabling still match.
        /// </summary>
        private bool ExpectsOnPath(FileSystemEventType eventType, string path, string newPath)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            newPath = DataPathUtils.EnsureIsAbsolutePath(newPath);
            var eventKey = (eventType + path + newPath).ToLower();
            return _expectedEvents.TryGetValue(eventKey, out var expectedEvent) && expectedEvent.HasRemainingEvents;
        }

        public int EventCount(FileSystemEvent fsEvent)
        {
            return CountOnPath(fsEvent.Type, fsEvent.Path, fsEvent.NewPath);
        }

        /// <summary>
        /// The number of occurrences not yet consumed or pruned, or 0 when the key is absent.
        /// </summary>
        private int CountOnPath(FileSystemEventType eventType, string path, string newPath)
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);
            newPath = DataPathUtils.EnsureIsAbsolutePath(newPath);
            var eventKey = (eventType + path + newPath).ToLower();
            return _expectedEvents.TryGetValue(eventKey, out var expectedEvent) ? expectedEvent.Count : 0;
        }

        public void ExpectEventIfInSyncDir(FileSystemEventType eventType, string path)
        {
            if (DataPathUtils.IsPathInSyncDir(path))
            {
                Expect(eventType, path);
            }
        }

        /// <summary>
        /// Both ends in the sync directory go to ExpectMoveWithinSyncDir. Only the source yields
        /// DELETED on the source, only the destination yields CREATED or CHANGED on the
        /// destination, and neither records nothing.
        /// </summary>
        public void ExpectMoveEventCheckingSyncDir(string srcPath, string dstPath, bool targetExists)
        {
            var isInSyncSrc = DataPathUtils.IsPathInSyncDir(srcPath);
            var isInSyncDst = DataPathUtils.IsPathInSyncDir(dstPath);
            if (isInSyncSrc && isInSyncDst)
            {
                ExpectMoveWithinSyncDir(srcPath, dstPath);
            }
            else if (isInSyncSrc)
            {
                Expect(FileSystemEventType.DELETED, srcPath);
            }
            else if (isInSyncDst)
            {
                ExpectMoveToSyncDir(dstPath, targetExists);
            }
        }

        /// <summary>
        /// targetExists selects CHANGED, since the destination is replaced rather than newly
        /// created.
        /// </summary>
        private void ExpectMoveToSyncDir(string dstPath, bool targetExists)
        {
            if (targetExists)
            {
                Expect(FileSystemEventType.CHANGED, dstPath);
            }
            else
            {
                Expect(FileSystemEventType.CREATED, dstPath);
            }
        }

        private void ExpectMoveWithinSyncDir(string srcPath, string dstPath)
        {
            var srcDir = Path.GetDirectoryName(srcPath);
            var dstDir = Path.GetDirectoryName(dstPath);

            // Parent directories are compared ignoring case. A move within one folder is expected
            // as a single RENAMED from srcPath to dstPath, while a move across folders is expected
            // as DELETED on the source plus CREATED on the destination.
            if (srcDir!.Equals(dstDir, StringComparison.OrdinalIgnoreCase))
            {
                Expect(FileSystemEventType.RENAMED, srcPath, dstPath);
            }
            else
            {
                Expect(FileSystemEventType.DELETED, srcPath);
                Expect(FileSystemEventType.CREATED, dstPath);
            }
        }

        public bool Remove(FileSystemEvent fsEvent)
        {
            var eventPath = DataPathUtils.EnsureIsAbsolutePath(fsEvent.Path);
            var eventNewPath = DataPathUtils.EnsureIsAbsolutePath(fsEvent.NewPath);
            var eventKey = (fsEvent.Type + eventPath + eventNewPath).ToLower();
            return Remove(eventKey);
        }

        /// <summary>
        /// Consumes one occurrence and returns false only when the key is unknown. The key is
        /// deleted once its last occurrence is gone, so HasExpected turns false when nothing
        /// remains.
        /// </summary>
        private bool Remove(string eventKey)
        {
            using var l = _lock.EnterScope();
            if (!_expectedEvents.TryGetValue(eventKey, out var expectedEvent))
            {
                return false;
            }

            expectedEvent.RemoveOldestEvent();
            if (expectedEvent.HasRemainingEvents)
            {
                return true;
            }

            // The whole method holds the lock, so the entry found above is expected to still be
            // present, and a failed removal throws ExpectedEventsException.
            if (!_expectedEvents.Remove(eventKey, out _))
            {
                throw new ExpectedEventsException("Could not remove expected event");
            }

            return true;
        }

        /// <summary>
        /// Prunes occurrences whose age has reached the timeout, then rebuilds the dictionary with
        /// only the entries that still have occurrences. For example, with a 5 second delay and
        /// occurrences at t=0 and t=4, a call at t=6 drops the first (6 ≥ 5) and keeps the second
        /// (2 &lt; 5).
        /// </summary>
        public void ClearExpected()
        {
            using (_lock.EnterScope())
            {
                foreach (var (_, expectedFsEvent) in _expectedEvents)
                {
                    expectedFsEvent.ClearObsoleteEvents();
                }

                _expectedEvents = new ConcurrentDictionary<string, ExpectedEvent>(_expectedEvents.Where(kvp => kvp.Value.HasRemainingEvents));
            }
        }

        public bool HasExpected()
        {
            return !_expectedEvents.IsEmpty;
        }

        /// <summary>
        /// Returns the unexpected events in input order, and each match consumes one occurrence.
        /// Because ClearExpected runs only after the whole batch, an occurrence past its timeout
        /// can still absorb an event in this batch.
        /// </summary>
        public IEnumerable<FileSystemEvent> FilterExpectedEvents(IEnumerable<FileSystemEvent> fsEvents)
        {
            var ret = new List<FileSystemEvent>();
            foreach (var fsEvent in fsEvents)
            {
                if (!TestIsExpectedEvent(fsEvent))
                {
                    ret.Add(fsEvent);
                }
            }

            ClearExpected();
            return ret;
        }

        private bool TestIsExpectedEvent(FileSystemEvent fsEvent)
        {
            if (!Expects(fsEvent))
            {
                return false;
            }

            _logger.Debug($"Ignoring expected internal {fsEvent.Type} file system event on path {Obfuscator.Path(fsEvent.Path)}.");
            Remove(fsEvent);
            return true;
        }

        /// <summary>
        /// Occurrence timestamps for one key, guarded by their own lock so that Count can be read
        /// safely by callers that do not hold the outer lock.
        /// </summary>
        private class ExpectedEvent
        {
            public bool HasRemainingEvents => Count > 0;
            public int Count
            {
                get
                {
                    using (_eventTimeLock.EnterScope())
                    {
                        return _eventTimes.Count;
                    }
                }
            }
            private readonly List<DateTime> _eventTimes = new List<DateTime>();
            private readonly Lock _eventTimeLock = new Lock();
            private readonly TimeSpan _eventTimeout;
            private readonly ITimeResource _timeResource;

            public ExpectedEvent(TimeSpan eventTimeout, ITimeResource timeResource)
            {
                _eventTimeout = eventTimeout;
                _timeResource = timeResource;
            }

            /// <summary>
            /// Removes the first timestamp added and does nothing when the list is empty.
            /// </summary>
            public void RemoveOldestEvent()
            {
                using (_eventTimeLock.EnterScope())
                {
                    if (_eventTimes.Count == 0)
                    {
                        return;
                    }

                    _eventTimes.RemoveAt(0);
                }
            }

            public void AddEventOccurrence()
            {
                using (_eventTimeLock.EnterScope())
                {
                    _eventTimes.Add(_timeResource.UtcNow);
                }
            }

            public void ClearObsoleteEvents()
            {
                using (_eventTimeLock.EnterScope())
                {
                    // An occurrence expires once its age, measured against the time resource's
                    // current UTC time, is at least the timeout.
                    _eventTimes.RemoveAll(o => _timeResource.UtcNow - o >= _eventTimeout);
                }
            }
        }

        private class ExpectedEventsException : Exception
        {
            public ExpectedEventsException(string message) : base(message)
            {
            }
        }
    }
}
