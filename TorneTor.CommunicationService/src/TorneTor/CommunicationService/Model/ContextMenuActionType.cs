/*
 * Lists kinds of context menu action; values are implicit, so each equals its position counting
 * from DELETE at 0.
 */
namespace TorneTor.CommunicationService.Model
{
    public enum ContextMenuActionType
    {
        DELETE,
        REMOVE_FROM_COLLECTION,
        SYNC_CHANGES ,
        REVERT ,
        RETRY ,
        UNSYNC_COLLECTION ,
        WEBAPP ,
        LINK ,
        LOCK ,
        UNLOCK ,
        MAKE_FILE_OFFLINE_AVAILABLE,
        REMOVE_LOCAL_COPY,
        SYNC_COLLECTION,
        SETTINGS,
        SYNC_FOLDER, 
        UNSYNC_FOLDER,
        REPAIR,
        EMPTY_LOST_FOUND,
        SEARCH,
        LOCK_AND_OPEN,
        ADD_TO_COLLECTION,
        OPEN,
        /// <summary>
        /// Appending after this entry keeps existing values; inserting or reordering shifts every
        /// later value.
        /// </summary>
        REPAIR_FOLDERNAMES
    }
}
