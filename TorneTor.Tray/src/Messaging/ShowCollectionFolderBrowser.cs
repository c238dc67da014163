/*
 * Request message sent through the toolkit messenger and answered asynchronously. The recipient
 * replies with a task that completes with a CollectionFolderBrowserResult. The message carries a
 * user id, a sequence of registry entries and a backend id.
 */
using System.Collections.Generic;

using TorneTor.Persistence.Registry;
using TorneTor.Utils.Dialog;

using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging {
    public class ShowCollectionFolderBrowser : AsyncRequestMessage<CollectionFolderBrowserResult> {

        public IEnumerable<RegistryEntry> Entries { get; }

        public string UserId { get; }

        public string RestrictedBackendId { get; }


        /// <summary>
        /// Leaves all three properties null.
        /// </summary>
        public ShowCollectionFolderBrowser() { }

        public ShowCollectionFolderBrowser(string userId, IEnumerable<RegistryEntry> entries, string restrictedBackendId) {
            UserId = userId;
            Entries = entries;
            RestrictedBackendId = restrictedBackendId;
        }

    }
}
