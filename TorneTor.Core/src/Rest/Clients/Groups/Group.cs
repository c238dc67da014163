using TorneTor.Utils;

namespace TorneTor.Rest.Clients.Groups;

/// <summary>
/// A group of users; also the row of the Group table.
/// </summary>
public class Group
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Color { get; set; }

    public string LogName => $"'{Obfuscator.Path(Name)}' ({Id})";
}
