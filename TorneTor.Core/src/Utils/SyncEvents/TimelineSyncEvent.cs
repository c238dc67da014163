/*
 * Describes one timeline entry for a registry entry as a sync event, timed by the entry's creation
 * date. The entry's type string alone decides whether the event counts as a deletion, whether it
 * has a navigation target, and which localized message describes it. The entry itself is kept only
 * so those messages can read details such as previous names, versions and rights. All matching is
 * exact and case-sensitive against the literal type strings.
 */
using System;
using System.Collections.Generic;
using TorneTor.Localization.Features.Model;
using TorneTor.Localization.Features.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Utils.SyncEvents;

public class TimelineSyncEvent : SyncEvent
{
    /// <summary>
    /// Copied from the timeline entry at construction and never changed, so the flags and the
    /// description stay fixed for the event's lifetime.
    /// </summary>
    private string TimelineEventType { get; }
    private TimelineEntry Event { get; }

    public override bool IsDeletionEvent =>
        _deletionEventTypes.Contains( TimelineEventType );

    public override bool HasNavigationTarget =>
        _navigationTargetEventTypes.Contains( TimelineEventType );

    /// <summary>
    /// Each of these three types also appears in the navigation set, so every deletion event also
    /// reports a navigation target.
    /// </summary>
    private static readonly HashSet< string > _deletionEventTypes = new()
    {
        "collection-deleted", "folder-deleted", "document-deleted"
    };

    /// <summary>
    /// Lists creations, deletions, moves, and additions to or removals from a folder or collection.
    /// Renames, shares, locks, rights changes and version changes are not listed, so they report no
    /// navigation target.
    /// </summary>
    private static readonly HashSet< string > _navigationTargetEventTypes = new()
    {
        "collection-created",
        "collection-deleted",
        "folder-created",
        "folder-deleted",
        "folder-moved",
        "document-added-to-folder",
        "document-added-to-collection",
        "document-removed-from-collection",
        "document-removed-from-folder",
        "document-deleted",
        "document-moved-to-folder"
    };

    /// <summary>
    /// The base receives the timeline entry's creation date as the event time, not the current
    /// time.
    /// </summary>
    public TimelineSyncEvent( RegistryEntry entry, TimelineEntry timelineEvent )
        : base( SyncEventType.TIMELINE, entry, timelineEvent.CreationDate )
    {
        TimelineEventType = timelineEvent.Type;
        Event = timelineEvent;
    }

    public override string ToString()
    {
        return $"{TimelineEventType} '{Obfuscator.Path(FilePath)}' by '{UserId}' at '{EventTime}'";
    }

    public override string GetDescription()
    {
        // Most types map to a fixed message. The rename, revert, version and rights types fill a
        // format placeholder from a detail of the entry, with an unknown value when that detail is
        // missing. For example, "document-renamed" with a previous-filename detail of "a.txt"
        // gives the renamed message formatted with "a.txt". Collection, folder and document
        // variants of one action share a message, and any unlisted type is returned as the raw
        // type string.
        return TimelineEventType switch
        {
            "collection-ownership-changed" => SyncEventEntryMessages.EventStatusTimelineOwnership,
            "collection-created" => SyncEventEntryMessages.EventStatusTimelineCreated,
            "collection-deleted" => SyncEventEntryMessages.EventStatusTimelineDeleted,
            "collection-renamed" => string.Format( SyncEventEntryMessages.EventStatusTimelineRenamed, Event.GetStringDetailOrUnknown( "previous-name" ) ),
            "collection-shared" => SyncEventEntryMessages.EventStatusTimelineShared,
            "collection-unshared" => SyncEventEntryMessages.EventStatusTimelineUnshared,
            "collection-archived" => SyncEventEntryMessages.EventStatusTimelineArchived,
            "collection-auditing-enabled" => SyncEventEntryMessages.EventStatusTimelineAudited,
            "collection-link-edited" => SyncEventEntryMessages.EventStatusTimelineExternalLinkEdited,
            "collection-link-created" => SyncEventEntryMessages.EventStatusTimelineExternalLinkCreated,
            "collection-link-deleted" => SyncEventEntryMessages.EventStatusTimelineExternalLinkDeleted,
            "collection-right-updated" => string.Format( SyncEventEntryMessages.EventStatusRightsUpdated, LocalizedRightStringFromEvent( Event ) ),
            "collection-made-public" => SyncEventEntryMessages.EventStatusTimelineCollectionMadePublic,
            "collection-made-non-public" => SyncEventEntryMessages.EventStatusTimelineCollectionMadeNonPublic,
            "collection-opted-in" => SyncEventEntryMessages.EventStatusTimelineCollectionOptIn,
            "folder-created" => SyncEventEntryMessages.EventStatusTimelineCreated,
            "folder-deleted" => SyncEventEntryMessages.EventStatusTimelineDeleted,
            "folder-moved" => SyncEventEntryMessages.EventStatusTimelineMoved,
            "folder-renamed" => string.Format( SyncEventEntryMessages.EventStatusTimelineRenamed, Event.GetStringDetailOrUnknown( "previous-folder-name" ) ),
            "folder-shared" => SyncEventEntryMessages.EventStatusTimelineShared,
            "folder-unshared" => SyncEventEntryMessages.EventStatusTimelineUnshared,
            "folder-link-edited" => SyncEventEntryMessages.EventStatusTimelineExternalLinkEdited,
            "folder-link-created" => SyncEventEntryMessages.EventStatusTimelineExternalLinkCreated,
            "folder-link-deleted" => SyncEventEntryMessages.EventStatusTimelineExternalLinkDeleted,
            "folder-right-updated" => string.Format( SyncEventEntryMessages.EventStatusRightsUpdated, LocalizedRightStringFromEvent( Event ) ),
            "document-lock-added" => SyncEventEntryMessages.EventStatusTimelineLocked,
            "document-lock-removed" => SyncEventEntryMessages.EventStatusTimelineUnlocked,
            "document-ownership-changed" => SyncEventEntryMessages.EventStatusTimelineOwnership,
            "document-restored-from-trash" => SyncEventEntryMessages.EventStatusTimelineTrashRestore,
            "document-reverted" => string.Format( SyncEventEntryMessages.EventStatusTimelineVersionReverted, Event.GetStringDetailOrUnknown( "version" ) ),
            "document-new-version-uploaded" => string.Format( SyncEventEntryMessages.EventStatusTimelineNewVersion, Event.GetStringDetailOrUnknown( "version" ) ),
            "document-added-to-collection" => SyncEventEntryMessages.EventStatusTimelineAdded,
            "document-added-to-folder" => SyncEventEntryMessages.EventStatusTimelineAdded,
            "document-removed-from-collection" => SyncEventEntryMessages.EventStatusTimelineRemoved,
            "document-removed-from-folder" => SyncEventEntryMessages.EventStatusTimelineRemoved,
            "document-deleted" => SyncEventEntryMessages.EventStatusTimelineDeleted,
            "document-moved-to-folder" => SyncEventEntryMessages.EventStatusTimelineMoved,
            "document-renamed" => string.Format( SyncEventEntryMessages.EventStatusTimelineRenamed, Event.GetStringDetailOrUnknown( "previous-filename" ) ),
            "document-link-edited" => SyncEventEntryMessages.EventStatusTimelineExternalLinkEdited,
            "document-link-created" => SyncEventEntryMessages.EventStatusTimelineExternalLinkCreated,
            "document-link-deleted" => SyncEventEntryMessages.EventStatusTimelineExternalLinkDeleted,
            "document-right-updated" => string.Format( SyncEventEntryMessages.EventStatusRightsUpdated, LocalizedRightStringFromEvent( Event ) ),
            "document-unshared" => SyncEventEntryMessages.EventStatusTimelineUnshared,
            "document-version-deleted" => string.Format( SyncEventEntryMessages.EventStatusTimelineVersionDeleted, Event.GetStringDetailOrUnknown( "version" ) ),
            _ => TimelineEventType
        };
    }

    /// <summary>
    /// Reads the "right" detail. A null or empty value gives the unknown label without parsing.
    /// Otherwise the parsed right selects the viewer, editor, manager or owner label, and any other
    /// parsed value also gives the unknown label.
    /// </summary>
    private static string LocalizedRightStringFromEvent( TimelineEntry entry )
    {
        var rightString = entry.GetStringDetailOrNull( "right" );
        return rightString.IsNullOrEmpty()
            ? RightMessages.Unknown
            : rightString.FromString() switch
            {
                RegistryRight.VIEWER  => RightMessages.Viewer,
                RegistryRight.EDIT  => RightMessages.Editor,
                RegistryRight.MANAGE => RightMessages.Manager,
                RegistryRight.OWNER   => RightMessages.Owner,
                _                     => RightMessages.Unknown
            };
    }
}
