/*
 * Holds one row of the Registry table as a mutable record whose property names match the table's
 * columns one to one. Two small records pair a registry Id with its icon state, or with its right
 * and share target.
 */
using TorneTor.Persistence.Extensions;

namespace TorneTor.Model.Registry;

public record RegistryEntry
{
    public string? Id { get; set; }
    public string? BackendId { get; set; }
    public string? EntityId { get; set; }
    public long? Version { get; set; }

    public string? FileName { get; set; }
    public string? DisplayName { get; set; }
    public string? CollectionId { get; set; }
    public string? PrevCollectionId { get; set; }
    public string? PrevFolderId { get; set; }
    public string? ParentId { get; set; }
    public RegistryType FileType { get; set; }
    public RegistryChangeType ChangeType { get; set; }
    public string? Checksum { get; set; }
    public RegistryStatus Status { get; set; }
    public DateTime LastModified { get; set; }
    public IconStatus IconOverlayStatus { get; set; }
    public string? UserId { get; set; }
    public string? FilePath { get; set; }
    public DateTime? VersionDate { get; set; }
    public DateTime? UploadDate { get; set; }
    public DateTime? AccessDate { get; set; }
    public long? FileSize { get; set; }
    public RegistryRight Right { get; set; }
    public RightsShareTargetType RightShareType { get; set; }
    public string? RightTargetId { get; set; }

    /// <summary>
    /// Init-only, so a tracker can only be attached when the record is built. A with-expression
    /// copies the reference, so the copy shares the same tracker. Record equality also compares
    /// this property.
    /// </summary>
    public ChangeTracking<RegistryEntry>? Changes { get; init; }
}

public record RegistryState(string RegistryId, IconStatus State);
public record RegistryRightStatus(string RegistryId, RegistryRight Right, RightsShareTargetType ShareType, string RightTargetId);
