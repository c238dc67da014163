namespace TorneTor.Rest.Clients.Documents;

/// <summary>
/// Preview sizes, smallest first; sent by name in lower case.
/// </summary>
public enum PreviewSize
{
    TINY,
    MINI,
    SMALL,
    MEDIUM,
    LARGE
}
