/*
 * Feeds text-described batches of watcher events through FileSystemEventChainBuilder and compares
 * the collapsed result with the expected events. Parse turns each line into a FileSystemEvent with
 * a full path under a temp "sync" folder and a timestamp one second after the previous line. The
 * collapsed events are rendered back into the same text form with relative paths, so inputs and
 * expectations read alike.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Service.FileSystem;

namespace TorneTor.Tests.Upload;

/// <summary>
/// The consumer squashes a batch of watcher events (FileSystemEventChainBuilder) before any of them
/// reaches an endpoint, so a burst of local changes goes up as the one change it amounts to.
/// </summary>
public class FileSystemEventChainTests
{
    /// <summary>
    /// A fixed UTC start gives every run the same timestamps.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each row holds a rule label, the input lines and the expected lines in order, since the
    /// assertion compares sequences.
    /// </summary>
    public static TheoryData<string, string[], string[]> Batches => new()
    {
        { "a change after the creation adds nothing", ["CREATED a.txt", "CHANGED a.txt"], ["CREATED a.txt"] },
        { "renames in a row are one rename", ["RENAMED a.txt b.txt", "RENAMED b.txt c.txt"], ["RENAMED a.txt c.txt"] },
        { "a rename back and on again ends at the last name", ["RENAMED a.txt b.txt", "RENAMED b.txt a.txt", "RENAMED a.txt c.txt"], ["RENAMED a.txt c.txt"] },
        { "a deletion after a rename and a change is kept", ["RENAMED a.txt b.txt", "CHANGED b.txt", "DELETED b.txt"], ["RENAMED a.txt b.txt", "DELETED b.txt"] },
        { "deleted here and created there is a move", ["DELETED x/a.txt", "CREATED y/a.txt"], ["RENAMED x/a.txt y/a.txt"] },
        { "a change before the deletion is dropped", ["CHANGED a.txt", "DELETED a.txt"], ["DELETED a.txt"] },
        { "a folder rename moves its children's changes", ["RENAMED/DIRECTORY d e", "CHANGED d/a.txt"], ["RENAMED d e", "CHANGED e/a.txt"] },
        { "a save by replace is one change of the original",
            ["CREATED doc.tmp", "RENAMED doc.docx doc.bak", "RENAMED doc.tmp doc.docx", "DELETED doc.bak"], ["CHANGED doc.docx"] },
    };

    [Theory]
    [MemberData(nameof(Batches))]
    public void ABatchCollapsesToTheChangeItAmountsTo(string rule, string[] batch, string[] expected)
    {
        var events = batch.Select((line, i) => Parse(line, i)).ToArray();

        // Each result is rendered as "TYPE path [newPath]"; the target is not printed, so a
        // directory rename is expected as plain "RENAMED d e".
        var collapsed = FileSystemEventChainBuilder.Create(events).CollapseAllChains(CancellationToken.None)
            .Select(o => $"{o.Type} {Relative(o.Path)}{(o.NewPath != null ? " " + Relative(o.NewPath) : "")}");

        // The failure message names the rule and the actual collapsed sequence.
        Assert.True(expected.SequenceEqual(collapsed), $"{rule}: {string.Join(" | ", collapsed)}");
    }

    /// <summary>
    /// "TYPE[/TARGET] path [newPath]", paths below a sync folder; events one second apart.
    /// </summary>
    private static FileSystemEvent Parse(string line, int index)
    {
        string[] parts = line.Split(' ');
        // For "RENAMED/DIRECTORY d e", kind is ["RENAMED", "DIRECTORY"], the path is d and the new
        // path is e; a line with no slash gets the FILE target.
        string[] kind = parts[0].Split('/');
        var target = kind.Length > 1 ? Enum.Parse<EFileSystemEventTarget>(kind[1]) : EFileSystemEventTarget.FILE;
        return new FileSystemEvent(Enum.Parse<FileSystemEventType>(kind[0]), Full(parts[1]), parts.Length > 2 ? Full(parts[2]) : null,
            target, null, Start.AddSeconds(index));
    }

    private static string Full(string path) => Path.Combine(Path.GetTempPath(), "sync", path);

    /// <summary>
    /// Reverses Full and turns backslashes into '/', so the expected strings hold on Windows paths
    /// too.
    /// </summary>
    private static string Relative(string path) => Path.GetRelativePath(Path.Combine(Path.GetTempPath(), "sync"), path).Replace('\\', '/');
}
