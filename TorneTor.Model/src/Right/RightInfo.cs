using TorneTor.Model.Registry;

namespace TorneTor.Model.Right;

/// <summary>
/// One entry of an entity's rights list as the server sends it.
/// </summary>
public class RightInfo
{
    /// <summary>
    /// Id of the user or group the right is granted to.
    /// </summary>
    public string Id { get; set; }

    public RegistryRight Right { get; set; }

    /// <summary>
    /// "user" or "group".
    /// </summary>
    public string Type { get; set; }
}
