/*
 * Lists the kinds of file and folder operation that can be refused, named by target and action
 * such as create, delete, move, rename or attribute change.
 */
namespace TorneTor.CloudFileSystem;

public enum DeniedAction {
    /// <summary>
    /// First member, so its underlying value is zero.
    /// </summary>
    DEFAULT,
    CREATE_IN_ROOT_FOLDER,
    CREATE_IN_TENANT_FOLDER,
    DELETE_ROOT_FOLDER,
    DELETE_TENANT_FOLDER,
    DELETE_RESTRICTED_PROCESS,
    MOVE_ROOT_FOLDER,
    MOVE_TENANT_FOLDER,
    MOVE_COLLECTION_FOLDER,
    MODIFY_NOT_SYNCED_FOLDER,
    CHANGE_ATTRIBUTES_TENANT_FOLDER,
    CHANGE_ATTRIBUTES_COLLECTION_FOLDER,
    DELETE_VERSION_FILE,
    MOVE_BETWEEN_TENANTS,
    MOVE_VERSION_FILE,
    MOVE_TO_ERROR_HIERARCHY,
    CLOUD_VIEW_REPLACE_DOCUMENT,
    FOLDER_WITH_SAME_NAME_EXISTS,
    MOVE_SHARED_FOLDER,
    RENAME_SHARED_FOLDER
}
