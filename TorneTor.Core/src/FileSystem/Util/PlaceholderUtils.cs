/*
 * Applies state changes to Cloud Files placeholders and records each change it makes with the
 * expected-events service. Most methods refresh the placeholder and act only when its current
 * state differs from the target. Only then do they register an ATTRIBUTE_CHANGED event as expected
 * for the placeholder path, so a call on a placeholder already in the target state changes nothing
 * and expects no event. Revert runs without such a check. The last two methods pass straight
 * through to the static Placeholder helpers so callers can reach them through the interface.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.FileSystem.Util
{
    public class PlaceholderUtils : IPlaceholderUtils
    {
        private readonly IExpectedFileSystemEvents _expectedFileSystemEvents;

        public PlaceholderUtils(IExpectedFileSystemEvents expectedFileSystemEvents)
        {
            _expectedFileSystemEvents = expectedFileSystemEvents;
        }

        public void HydratePlaceholder(IPlaceholder placeholder)
        {
            // Refresh comes first so the check below sees the placeholder's current state rather
            // than what was read earlier.
            placeholder.Refresh();
            if (!placeholder.IsHydrated)
            {
                placeholder.Hydrate();
                // The event is registered only after Hydrate returns; if Hydrate throws, no event
                // is expected.
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void DehydratePlaceholder(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            if (placeholder.IsHydrated)
            {
                placeholder.Dehydrate();
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void EnablePlaceholderOnDemandPopulation(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            // On-demand population is enabled only for hydrated placeholders and disabled only for
            // dehydrated ones; in the other state each call does nothing.
            if (placeholder.IsHydrated)
            {
                placeholder.Update(CF_UPDATE_FLAGS.CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION);
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void DisablePlaceholderOnDemandPopulation(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            if (!placeholder.IsHydrated)
            {
                placeholder.Update(CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION);
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void PinPlaceholderInherited(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            if (!placeholder.IsPinnedInherit)
            {
                placeholder.PinInherited(CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE);
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void PinPlaceholder(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            // Tests the PINNED flag on State, not the IsPinned property that the unpin methods
            // check.
            if (!placeholder.State.HasFlag(PlaceholderState.PINNED))
            {
                placeholder.Pin(CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE);
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void UnpinPlaceholder(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            if (placeholder.IsPinned)
            {
                // The unpin carries the RECURSE flag so it also applies below a directory, while
                // both pin methods pass no flags.
                placeholder.Unpin(CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE);
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void UnpinNoDehydratePlaceholder(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            if (placeholder.IsPinned)
            {
                placeholder.UnpinNoDehydrate(CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE);
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void ResetPlaceholderPin(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            // Acts when the placeholder has either a direct pin or an inherited one.
            if (placeholder.IsPinned || placeholder.IsPinnedInherit)
            {
                placeholder.ResetPin();
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void IgnorePlaceholder(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            if (!placeholder.IsExcluded)
            {
                placeholder.Ignore();
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void SetPlaceholderInSync(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            // SetInSync runs only when IsNotInSync is true, and SetNotInSync only when IsInSync is
            // true, so each call is a no-op on a placeholder already in the target state.
            if (placeholder.IsNotInSync)
            {
                placeholder.SetInSync();
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void SetPlaceholderNotInSync(IPlaceholder placeholder)
        {
            placeholder.Refresh();
            if (placeholder.IsInSync)
            {
                placeholder.SetNotInSync();
                _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
            }
        }

        public void RevertPlaceholder(IPlaceholder placeholder)
        {
            // There is no Refresh or state check here, so the revert always runs and an event is
            // always expected.
            placeholder.Revert();
            _expectedFileSystemEvents.ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, placeholder.Path);
        }

        public void RevertDirectoryPlaceholder(string directory)
        {
            // A path that is not a placeholder returns with no change and no expected event.
            if (!Placeholder.IsPlaceholder(directory))
                return;

            var dirPlaceholder = Placeholder.FromEntry(directory);
            // On-demand population is disabled before the revert. Each step registers its own
            // event, so one or two events are expected for the directory, depending on whether it
            // was hydrated.
            DisablePlaceholderOnDemandPopulation(dirPlaceholder);
            RevertPlaceholder(dirPlaceholder);
        }

        public bool IsPlaceholder(string path)
        {
            return Placeholder.IsPlaceholder(path);
        }

        public IPlaceholder FromPath(string path)
        {
            return Placeholder.FromEntry(path);
        }
    }
}
