/*
 * Exposes whether help exists and an optional documentation URL.
 */
namespace TorneTor.Resource.Settings;

public interface IAssetsResource
{
    public bool HasHelp { get; }
    public string? DocumentationUrl { get; }
}
