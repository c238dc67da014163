/*
 * Handles clicks on toasts tied to a registry entry. It reads the entry id from the arguments,
 * loads the entry and selects its file in Explorer. If the id, the entry or the file is missing,
 * it logs at debug level and stops quietly.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using Microsoft.Toolkit.Uwp.Notifications;
using log4net;

namespace TorneTor.Notification
{
    public class EntryToastEndpoint : IToastEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(EntryToastEndpoint));
        
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IProcessUtils _processUtils;
        
        public ClientToastType Type => ClientToastType.ENTRY;

        public EntryToastEndpoint(IRegistryPersistence registryPersistence, IProcessUtils processUtils)
        {
            _registryPersistence = registryPersistence;
            _processUtils = processUtils;
        }

        public async Task HandleNotificationAsync(ToastArguments arguments, CancellationToken cToken)
        {
            if ( !arguments.TryGetValue("ENTRY", out var registryId) )
            {
                _logger.Debug("No registry id found in notification arguments.");
                return;
            }


            // The activation timeout token is passed on, so a slow load can be cut short.
            var registryEntry = await _registryPersistence.LoadByIdAsync(registryId, cToken);

            if( registryEntry == null )
            {
                _logger.Debug($"No entry found for registry id '{registryId}'.");
                return;
            }

            // An entry can be known to the registry before it exists on disk, and then nothing is
            // selected.
            if( !registryEntry.ExistsInFileSystem )
            {
                _logger.Debug($"Entry {registryEntry.LogName} does not exist (yet) in the file system.");
                return;
            }


            var fullPath = DataPathUtils.GetFullPath(registryEntry);

            _processUtils.SelectInExplorer(fullPath);
        }
    }
}
