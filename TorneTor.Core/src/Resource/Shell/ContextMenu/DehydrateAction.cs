/*
 * Frees local disk space by turning hydrated, synchronized files back into cloud placeholders. A
 * document entry is dehydrated directly. Any other entry is treated as a folder: every document
 * entry stored in the registry database under its path is loaded, filtered with the same check
 * that decides menu availability, and dehydrated one by one. The action is offered only while
 * pinning is disabled in the app environment.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Users;
using TorneTor.Utils;
using log4net;
using Vanara.Extensions;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatDehydrate)]
    internal class DehydrateAction : AMultiRegistryEntryContextMenuAction
    {
        private readonly IPlaceholderUtils _placeholderUtils;
        private readonly IDbExecutor _dbExecutor;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DehydrateAction));

        public DehydrateAction(IPlaceholderUtils placeholderUtils, IDbExecutor dbExecutor)
        {
            _placeholderUtils = placeholderUtils;
            _dbExecutor = dbExecutor;
        }

        /// <summary>
        /// For a folder, the result is OK if at least one contained document was dehydrated, and
        /// FAILED if none was or no eligible documents exist. For example, three eligible files
        /// where one is held open exclusively still yield OK.
        /// </summary>
        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            if (entry.FileType.IsDocument())
            {
                return DehydrateEntry(entry) ? ExecutionResult.OK : ExecutionResult.FAILED;
            }

            var entries = (await _dbExecutor.InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>((p, token) => p.LoadByFilePathPrefixAndTypeAsync(entry.FilePath, RegistryType.Document, token), cToken)).Where(CanDehydrateEntry);
            var result = ExecutionResult.FAILED;
            foreach (var documentEntry in entries)
            {
                if (DehydrateEntry(documentEntry))
                {
                    result = ExecutionResult.OK;
                }
            }

            return result;
        }

        protected override Task<bool> TestAvailableGeneralAsync(CancellationToken cToken)
        {
            // Hides the action entirely unless pinning is disabled; otherwise the base class
            // decides.
            if (!AppEnvironmentUtils.IsPinningDisabled)
            {
                return Task.FromResult(false);
            }

            return base.TestAvailableGeneralAsync(cToken);
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            return Task.FromResult(CanDehydrateEntry(entry));
        }

        private bool CanDehydrateEntry(RegistryEntry entry)
        {
            // Uses the registry's stored flags, so it is cheap enough to run while the menu is
            // built; DehydrateEntry checks the real file state again before acting.
            return entry.IsHydrated && entry.IsSynchronized;
        }

        private bool DehydrateEntry(RegistryEntry entry)
        {
            try
            {
                // A file held open exclusively is left untouched and counts as a failure for this
                // entry.
                if (OpLock.IsEntryLockedForExclusive(entry))
                {
                    return false;
                }

                string path = entry.GetFullPath();
                var cloud = _placeholderUtils.FromPath(path);
                // Placeholder state is read from the file system, which can differ from the
                // registry flags checked earlier; out-of-sync or already dehydrated files are
                // skipped.
                if (cloud.IsNotInSync || !cloud.IsHydrated)
                {
                    return false;
                }

                _placeholderUtils.DehydratePlaceholder(cloud);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to dehydrate entry {entry.LogName}", ex);
                return false;
            }
        }
    }
}
