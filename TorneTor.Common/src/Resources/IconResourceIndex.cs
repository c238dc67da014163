/*
 * Enumerates icon identifiers with explicit values grouped by hundreds: 101 for APP, 201 to 220
 * for the CONTEXT_ members, and 301 to 324 for the STATE_ members together with COLLECTION, TENANT
 * and SHARED.
 */
using TorneTor.Config;


namespace TorneTor.Resources
{
    public enum IconResourceIndex
    {
        /// <summary>
        /// Because each value is written out, reordering members keeps their numbers, and casting
        /// an int gives a named member only for these exact values; 221 or 325, for example, casts
        /// to an unnamed value.
        /// </summary>
        APP = 101,

        CONTEXT_LOCK = 201,
        CONTEXT_UNLOCK = 202,
        CONTEXT_DEBUG_PLACEHOLDER = 203,
        CONTEXT_SETTINGS = 204,
        CONTEXT_SUBMIT = 205,
        CONTEXT_REVERT = 206,
        CONTEXT_RETRY = 207,
        CONTEXT_SHOW_REMOTE = 208,
        CONTEXT_RESOLVE_LOCAL = 209,
        CONTEXT_RESOLVE_REMOTE = 210,
        CONTEXT_SEARCH = 211,
        CONTEXT_OPEN_IN_WEB = 212,
        CONTEXT_EXTERNAL_LINK = 213,
        CONTEXT_REMOVE_FROM_COLLECTION = 214,
        CONTEXT_ADD_TO_COLLECTION = 215,
        CONTEXT_DELETE = 216,
        CONTEXT_CONFLICT = 217,
        CONTEXT_RESOLVE_BOTH = 218,
        CONTEXT_REFRESH = 219,
        CONTEXT_DEHYDRATE = 220,
        
        STATE_ARCHIVED = 301,
        STATE_CHANGED = 302,
        STATE_CONFLICT = 303,
        STATE_ERROR = 304,
        STATE_IGNORED = 305,
        STATE_LOCKED = 306,
        STATE_LOCKED_OWNED = 307,
        STATE_AUDITED = 308,
        STATE_EXTERNAL_LINK = 309,
        STATE_EXTERNAL_LINK_AGGREGATED = 310,
        COLLECTION = 311,
        TENANT = 312,
        SHARED = 313,
        STATE_PRIVATE = 314,
        STATE_PENDING_DELETE = 315,
        STATE_SYNC_INITIAL = 316,
        STATE_SYNC_UPLOAD = 317,
        STATE_SYNC_DOWNLOAD = 318,
        STATE_SYNC_WAITING = 319,
        STATE_OFFLINE = 320,
        STATE_PINNED = 321,
        STATE_UNPINNED = 322,
        STATE_ADDED = 323,
        STATE_SYNC = 324,
    }
}
