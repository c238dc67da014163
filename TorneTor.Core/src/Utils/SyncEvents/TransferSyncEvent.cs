/*
 * Represents an upload or download of a registry entry as a sync event, holding the direction and
 * status given at construction. Its description depends only on those two values, and it always
 * reports a navigation target.
 */
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Localization.Features.Util;
using System;

namespace TorneTor.Utils.SyncEvents;

public class TransferSyncEvent : SyncEvent
{
    public FileTransferDirection TransferDirection { get; }
    public FileTransferStatus TransferStatus { get; }
    public override bool HasNavigationTarget => true;

    /// <summary>
    /// The event time is the moment this object is created, in UTC, not a time reported with the
    /// transfer.
    /// </summary>
    public TransferSyncEvent( RegistryEntry registryEntry, FileTransferDirection transferDirection, FileTransferStatus transferStatus )
        : base( SyncEventType.TRANSFER, registryEntry, DateTime.UtcNow )
    {
        TransferDirection = transferDirection;
        TransferStatus = transferStatus;
    }

    public override string ToString()
    {
        return $"Transfer {TransferDirection} ({TransferStatus}) '{Obfuscator.Path(FilePath)}' by '{UserId}' at '{EventTime}'";
    }

    /// <summary>
    /// Only FINISHED uses past tense; every other status, including failures, reads as still in
    /// progress. Any direction other than UP is described as a download.
    /// </summary>
    public override string GetDescription()
    {
        // For example, an UP transfer with status FINISHED gives the uploaded message, while any
        // other direction with any non-finished status gives the downloading message.
        return TransferStatus switch
        {
            FileTransferStatus.FINISHED => TransferDirection switch
            {
                FileTransferDirection.UP => SyncEventEntryMessages.EventStatusTransferUploaded,
                _                            => SyncEventEntryMessages.EventStatusTransferDownloaded,
            },
            _ => TransferDirection switch
            {
                FileTransferDirection.UP => SyncEventEntryMessages.EventStatusTransferUploading,
                _                            => SyncEventEntryMessages.EventStatusTransferDownloading,
            }
        };
    }
}
