namespace TorneTor.Model;

/// <summary>
/// A server entity that has a place in the sync folder.
/// </summary>
public interface IRemoteLocationData : IRemoteEntityData
{
    /// <summary>
    /// Name and id for log lines, with the name obfuscated.
    /// </summary>
    string LogName { get; }
}
