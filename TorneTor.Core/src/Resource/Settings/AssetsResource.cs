/*
 * Exposes the assets documentation URL; HasHelp is true only when that URL is not blank.
 */
using Assets = TorneTor.Resources.Assets;

namespace TorneTor.Resource.Settings;

public class AssetsResource : IAssetsResource
{
    public string DocumentationUrl => Assets.DocumentationUrl;
    public bool HasHelp => !string.IsNullOrWhiteSpace(DocumentationUrl);
}
