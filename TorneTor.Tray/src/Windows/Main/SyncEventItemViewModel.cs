/*
 * Turns one tracked SyncEvent into the display values of a list row: file name, description, a
 * relative time text, a context menu picked by the entry's type, and an optional thumbnail. The
 * thumbnail gets its settings in the constructor, but its image is only fetched when
 * LoadThumbnailAsync is awaited. Dispose releases the thumbnail, so the owner must dispose each
 * row it drops.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Tray.Controls;
using TorneTor.Utils.Entry;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Tray.Windows.Main
{
    /// <summary>
    /// One row of the main window's list: what happened to which entry, and when.
    /// </summary>
    public sealed class SyncEventItemViewModel : IDisposable
    {
        public string Name { get; }

        public string Description { get; }

        public string ElapsedTimeText { get; }

        /// <summary>
        /// Null for folders and collections, which have no thumbnail.
        /// </summary>
        public IDocumentThumbnailViewModel ThumbnailControl { get; }

        public IWpfContextMenuViewModel ContextMenu { get; }

        public SyncEventItemViewModel(SyncEvent syncEvent, IRegistryEntryContextMenuResource contextMenuResource, IDocumentThumbnailViewModel thumbnailControl, DateTime now)
        {
            // One wrapper serves both the menu builder and the thumbnail settings below.
            var entry = SyncEventEntryWrapper.Create(syncEvent);

            Name = Path.GetFileName(syncEvent.FilePath);
            Description = syncEvent.GetDescription();
            // The caller passes one shared timestamp, so every row of a batch measures its age
            // against the same instant.
            ElapsedTimeText = GetElapsedTimeText(now - syncEvent.EventTime);

            // Only documents pass the deletion flag; collections get their own menu, and every
            // other type falls to the folder menu.
            ContextMenu = entry.FileType switch
            {
                RegistryType.Document => contextMenuResource.BuildForDocumentSyncEvent(entry, syncEvent.IsDeletionEvent),
                RegistryType.Collection => contextMenuResource.BuildForCollectionSyncEvent(entry),
                _ => contextMenuResource.BuildForFolderSyncEvent(entry)
            };

            ThumbnailControl = thumbnailControl;
            ThumbnailControl?.Load(DocumentThumbnailControlSettings.FromEntryWrapper(entry));
        }

        public Task LoadThumbnailAsync(CancellationToken cToken)
        {
            // Rows without a thumbnail return a completed task, so a caller can await all rows
            // alike.
            return ThumbnailControl?.LoadThumbnailAsync(cToken) ?? Task.CompletedTask;
        }

        /// <summary>
        /// For example 30 seconds read "moments ago", 45 seconds "45s ago", 5 minutes "5 mins ago",
        /// 3 hours "3h ago" and 4 days "4 days ago"; between one and two days the date is shown.
        /// </summary>
        public static string GetElapsedTimeText(TimeSpan elapsed)
        {
            // Bounds are exclusive and checked from the smallest up, and the first match wins: 90
            // seconds fails the one-minute test and passes the two-minute one. A negative span,
            // from an event time after now, also reads as the moment text.
            if (elapsed < TimeSpan.FromSeconds(30))
                return Messages.EventElapsedTimeMoment;
            if (elapsed < TimeSpan.FromMinutes(1))
                return string.Format(Messages.EventElapsedTimeSeconds, $"{(int)elapsed.TotalSeconds}s");
            if (elapsed < TimeSpan.FromMinutes(2))
                return Messages.EventElapsedTimeMinute;
            if (elapsed < TimeSpan.FromHours(1))
                return string.Format(Messages.EventElapsedTimeMinutes, (int)elapsed.TotalMinutes);
            if (elapsed < TimeSpan.FromHours(2))
                return Messages.EventElapsedTimeHour;
            if (elapsed < TimeSpan.FromDays(1))
                return string.Format(Messages.EventElapsedTimeHours, (int)elapsed.TotalHours);
            if (elapsed < TimeSpan.FromDays(2))
                return string.Format(Messages.EventElapsedTimeDay, DateTime.Now.Subtract(elapsed).ToShortDateString());
            return string.Format(Messages.EventElapsedTimeDays, (int)elapsed.TotalDays);
        }

        public void Dispose()
        {
            ThumbnailControl?.Dispose();
        }
    }
}
