/*
 * Classifies registry entries by type and right, maps backend update types to registry types, and
 * derives file names for conflict handling. The entry-based Is* checks treat a null entry as
 * false. IsFile is true for collections, documents and folders, but not for tenants. Each naming
 * method returns null unless the entry has a name and is a document, folder or collection. Most of
 * them put a numbered " (n)" marker before a document's extension, or after a folder's or
 * collection's name. GetFileWithoutConflictMarker strips such a marker again, and HasConflict uses
 * it to propose the unmarked name.
 */
using TorneTor.Persistence.Extensions;
using TorneTor.Persistence.Registry;

namespace TorneTor.Model.Registry;

public static class RegistryEntryExtensions
{
    /// <summary>
    /// With a null entry the lifted comparison is false, so every entry-based Is* check returns
    /// false for null.
    /// </summary>
    public static bool IsCollection(this RegistryEntry? entry) => entry?.FileType == RegistryType.Collection;
    public static bool IsCollection(this RegistryType fileType) => fileType == RegistryType.Collection;

    public static bool IsDocument(this RegistryEntry? entry) => entry?.FileType == RegistryType.Document;
    public static bool IsDocument(this RegistryType fileType) => fileType == RegistryType.Document;

    public static bool IsFolder(this RegistryEntry? entry) => entry?.FileType == RegistryType.Folder;
    public static bool IsFolder(this RegistryType fileType) => fileType == RegistryType.Folder;

    /// <summary>
    /// Collections, documents and folders count as files; tenants and any other type give false.
    /// </summary>
    public static bool IsFile(this RegistryEntry? entry)
    {
        return entry.IsCollection() || entry.IsDocument() || entry.IsFolder();
    }

    public static bool IsFile(this RegistryType fileType)
    {
        return fileType.IsCollection() || fileType.IsDocument() || fileType.IsFolder();
    }

    public static bool IsTenant(this RegistryEntry? entry) => entry?.FileType == RegistryType.TENANT;
    public static bool IsTenant(this RegistryType fileType) => fileType == RegistryType.TENANT;

    /// <summary>
    /// Every bit of OWNER must be present in Right, and a null entry gives false. CanEdit and
    /// CanRead apply the same all-bits test to EDIT and VIEWER.
    /// </summary>
    public static bool IsOwn(this RegistryEntry? entry) => entry != null && (entry.Right & RegistryRight.OWNER) == RegistryRight.OWNER;

    public static bool CanEdit(this RegistryEntry? entry) => entry != null && (entry.Right & RegistryRight.EDIT) == RegistryRight.EDIT;

    public static bool CanRead(this RegistryEntry? entry) => entry != null && (entry.Right & RegistryRight.VIEWER) == RegistryRight.VIEWER;

    /// <summary>
    /// Tenants and collections start as Synced plus OnDemandPopulation; every other type starts as
    /// Synced only.
    /// </summary>
    public static RegistryStatus DefaultStatus(this RegistryEntry entry)
    {
        var status = RegistryStatus.Synced;

        if (entry.IsTenant()
        || entry.IsCollection())
        {
            status |= RegistryStatus.OnDemandPopulation;
        }

        return status;
    }

    public static RegistryStatus DefaultStatus(this RegistryType type)
    {
        var status = RegistryStatus.Synced;

        if (type.IsTenant()
        || type.IsCollection())
        {
            status |= RegistryStatus.OnDemandPopulation;
        }

        return status;
    }

    /// <summary>
    /// Update types with no registry counterpart become Unknown here, while the nullable overload
    /// below returns null for them.
    /// </summary>
    public static RegistryType ToRegistryType(this UpdateType type)
    {
        return UpdateTypeToRegistryType(type) ?? RegistryType.Unknown;
    }

    public static RegistryType? ToRegistryType(this UpdateType? type)
    {
        return UpdateTypeToRegistryType(type);
    }

    /// <summary>
    /// A null input falls through to the discard arm and yields null, as does any unmapped value.
    /// </summary>
    public static RegistryType? UpdateTypeToRegistryType(UpdateType? type)
    {
        return type switch
        {
            UpdateType.Collections => RegistryType.Collection,
            UpdateType.Document => RegistryType.Document,
            UpdateType.Folder => RegistryType.Folder,
            UpdateType.Tenant => RegistryType.TENANT,
            _ => null,
        };
    }

    /// <summary>
    /// Example: a conflicted document "Report (2).docx" gives newFileName "Report.docx" and returns
    /// true. The result is false without a resolvable conflict, or when the name carries no numeric
    /// marker.
    /// </summary>
    public static bool HasConflict(this RegistryEntry entry, out string? newFileName)
    {
        newFileName = null;
        if (!entry.HasResolvableConflict()) return false;

        newFileName = entry.GetFileWithoutConflictMarker();

        return newFileName != null && newFileName != entry.FileName;
    }

    /// <summary>
    /// All three must hold: a file type, a non-empty folder path, and every Conflict bit set in
    /// Status.
    /// </summary>
    public static bool HasResolvableConflict(this RegistryEntry entry)
    {
        return entry.IsFile() &&
               !string.IsNullOrEmpty(entry.FilePath) &&
               (entry.Status & RegistryStatus.Conflict) == RegistryStatus.Conflict;
    }

    /// <summary>
    /// Null without a folder path; otherwise FilePath and FileName are joined by Path.Combine.
    /// </summary>
    public static string? CombinedPath(this RegistryEntry entry)
    {
        if (string.IsNullOrEmpty(entry.FilePath)) return null;

        return Path.Combine(entry.FilePath, entry.FileName);
    }

    /// <summary>
    /// Strips the last parenthesised number from the name. Example: in "Report (2).docx", '(' is at
    /// 7 and ')' at 9, and "2" parses. The extension after ')' is ".docx", and the base "Report "
    /// trims to "Report", giving "Report.docx". For folders and collections the text after ')' is
    /// dropped, so "Photos (3)" gives "Photos".
    /// </summary>
    public static string? GetFileWithoutConflictMarker(this RegistryEntry entry)
    {
        if (string.IsNullOrEmpty(entry.FileName) ||
            (entry.FileType != RegistryType.Document && entry.FileType != RegistryType.Folder && entry.FileType != RegistryType.Collection))
        {
            return null;
        }

        var lastOpenPosition = entry.FileName.LastIndexOf('(');
        var lastClosePosition = entry.FileName.LastIndexOf(')');
        // No '(' at all, or no ')' after the last '(', means there is no marker, so null.
        if (lastOpenPosition == -1 || lastClosePosition <= lastOpenPosition) return null;

        var sequence = entry.FileName[(lastOpenPosition + 1)..lastClosePosition];
        // int.TryParse with default styles also accepts a sign and surrounding spaces, so "(-1)"
        // and "( 2 )" count as markers, while "(v2)" does not.
        if (!int.TryParse(sequence, out _)) return null;

        var tEnd = entry.FileName.Length - (lastClosePosition + 1);
        // Only documents keep an extension, taken from the text after ')'. Anything between ')'
        // and that extension is dropped, so "A (1) b.txt" gives "A.txt".
        var tEx = entry.FileType == RegistryType.Document ? Path.GetExtension(entry.FileName.AsSpan(lastClosePosition + 1).ToString()) : string.Empty;
        var tBase = entry.FileName.AsSpan(0, lastOpenPosition).TrimEnd();

        var stringLength = tBase.Length + tEx.Length;
        // A name that is only a marker, such as a folder named "(1)", leaves nothing behind, so
        // null is returned.
        if (stringLength == 0) return null;

        // Writes the base and then the extension straight into the new string's buffer, so the
        // result needs a single allocation.
        return string.Create(stringLength,
            (tBase: tBase.ToString(), tEx), static (span, param) =>
            {
                param.tBase.AsSpan().CopyTo(span);

                param.tEx.AsSpan().CopyTo(span[param.tBase.Length..]);
            });
    }

    /// <summary>
    /// For a plain document the marker goes before the extension: "Report.docx" with 2 gives
    /// "Report (2).docx". For folders and collections it is appended: "Photos" gives "Photos (2)".
    /// </summary>
    public static string? GetFileNameExceptionWithConflictMarker(this RegistryEntry entry, uint num)
    {
        if (string.IsNullOrEmpty(entry.FileName) ||
            (entry.FileType != RegistryType.Document && entry.FileType != RegistryType.Folder && entry.FileType != RegistryType.Collection))
        {
            return null;
        }

        var filename = entry.FileName.AsSpan();

        if (entry.FileType == RegistryType.Document)
        {
            var extension = Path.GetExtension(entry.FileName);
            var hasExceptionEnding = filename.EndsWith(PersistenceConstants.FILE_NAME_EXCEPTION.AsSpan(), StringComparison.InvariantCulture);
            if (hasExceptionEnding)
            {
                extension = Path.GetExtension(entry.FileName[..^PersistenceConstants.FILE_NAME_EXCEPTION.Length]);
            }

            return string.Concat(filename[..^extension.Length], $" ({num})", extension);
        }
        else
        {
            return $"{filename} ({num})";
        }
    }

    /// <summary>
    /// Works like GetFileNameExceptionWithConflictMarker, with no special handling of the exception
    /// suffix. A document without an extension gets the marker at the end: "README" with 3 gives
    /// "README (3)", because slicing off a zero-length extension keeps the whole name.
    /// </summary>
    public static string? GetCanonicalFileName(this RegistryEntry entry, uint num)
    {
        if (string.IsNullOrEmpty(entry.FileName) ||
            (entry.FileType != RegistryType.Document && entry.FileType != RegistryType.Folder && entry.FileType != RegistryType.Collection))
        {
            return null;
        }

        var filename = entry.FileName.AsSpan();

        if (entry.FileType == RegistryType.Document)
        {
            var extension = Path.GetExtension(filename);

            return string.Concat(filename[..^extension.Length], $" ({num})", extension);
        }
        else
        {
            return $"{filename} ({num})";
        }
    }

    /// <summary>
    /// Above 10, unless isDirty is set, only the text before the first space is kept. So an already
    /// marked "Report (10).docx" with 11 becomes "Report (11).docx" instead of stacking a second
    /// marker. Up to 10, or when dirty, the marker is added to the whole stem: "Report.docx" with 3
    /// gives "Report (3).docx".
    /// </summary>
    public static string? GetConflictedFileName(this RegistryEntry entry, uint num, bool isDirty = false)
    {
        if (string.IsNullOrEmpty(entry.FileName) ||
            (entry.FileType != RegistryType.Document && entry.FileType != RegistryType.Folder && entry.FileType != RegistryType.Collection))
        {
            return null;
        }

        var filename = entry.FileName.AsSpan();

        if (entry.FileType == RegistryType.Document)
        {
            var extension = Path.GetExtension(entry.FileName);
            var hasExceptionEnding = filename.EndsWith(PersistenceConstants.FILE_NAME_EXCEPTION.AsSpan(), StringComparison.InvariantCulture);;
            if (hasExceptionEnding)
            {
                extension = Path.GetExtension(entry.FileName[..^PersistenceConstants.FILE_NAME_EXCEPTION.Length]);
            }

            if (!isDirty && num > 10)
            {
                // With no space, IndexOf returns -1 and the name without its extension is kept.
                var firstSpaceIndex = filename.IndexOf(' ');
                var first = firstSpaceIndex < 0 ? filename[..^extension.Length] : filename[..firstSpaceIndex];

                return string.Concat(first, $" ({num})", extension);
            }

            return string.Concat(filename[..^extension.Length], $" ({num})", extension);
        }
        else
        {
            // The same first-space cut applies to folders and collections: "Photos (10)" with 11
            // becomes "Photos (11)".
            if (!isDirty && num > 10)
            {
                var firstSpaceIndex = filename.IndexOf(' ');
                var first = firstSpaceIndex < 0 ? filename : filename[..firstSpaceIndex];

                return $"{first} ({num})";
            }

            return $"{filename} ({num})";
        }
    }

    /// <summary>
    /// With exception set, a document gets FILE_NAME_EXCEPTION put before its extension. Without
    /// it, " (num)" is put there instead.
    /// </summary>
    public static string? GetConflictFileName(this RegistryEntry entry, bool exception, uint num = 0)
    {
        if (string.IsNullOrEmpty(entry.FileName) ||
            (entry.FileType != RegistryType.Document && entry.FileType != RegistryType.Folder && entry.FileType != RegistryType.Collection))
        {
            return null;
        }

        var filename = entry.FileName.AsSpan();

        if (entry.FileType == RegistryType.Document)
        {
            var extension = Path.GetExtension(entry.FileName);
            var hasExceptionEnding = filename.EndsWith(PersistenceConstants.FILE_NAME_EXCEPTION.AsSpan(), StringComparison.InvariantCulture);
            if (hasExceptionEnding)
            {
                extension = Path.GetExtension(entry.FileName[..^PersistenceConstants.FILE_NAME_EXCEPTION.Length]);
            }

            if (exception)
            {
                return string.Concat(filename.ToString()[..^extension.Length], PersistenceConstants.FILE_NAME_EXCEPTION, extension);
            }
            else
            {
                return string.Concat(filename[..^extension.Length], $" ({num})", extension);
            }
        }
        else
        {
            // Folders and collections ignore the exception flag and always get the number, which
            // is 0 by default, so "Photos" becomes "Photos (0)".
            return $"{filename} ({num})";
        }
    }
}
