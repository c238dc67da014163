/*
 * Sync error kinds: zero means no error, and the others name a limit that was reached.
 */
namespace TorneTor.Persistence.Registry;

public enum SyncErrorType
{
    NO_ERROR = 0,
    MAX_DEPTH_OF_NESTED_FOLDERS_REACHED = 1,
    MAX_NUMBER_OF_FOLDERS_IN_COLLECTION_REACHED = 2,
}
