using System.Globalization;
using TorneTor.Model.Registry;

namespace TorneTor.Resource.Search;

/// <summary>
/// A document, folder or collection found by a search; Paths lists its local paths, if any.
/// </summary>
public class EntrySearchResult
{
    /// <summary>
    /// The backend id.
    /// </summary>
    public string Id { get; set; }

    public string Name { get; set; }

    public long Version { get; set; }

    public DateTime? VersionDate { get; set; }

    /// <summary>
    /// The version date in local time, formatted with the current culture; null without a date.
    /// </summary>
    public string VersionDateString => VersionDate?.ToLocalTime().ToString(CultureInfo.CurrentCulture);

    public IReadOnlyList<string> Paths { get; set; }

    public IReadOnlyList<string> Folders { get; set; }

    public IReadOnlyList<string> Collections { get; set; }

    public bool ExistsLocally { get; set; }

    public RegistryType FileType { get; set; }
}
