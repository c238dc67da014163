/*
 * Password rules read from JSON: a minimum length, which stays 0 when absent, and an array of
 * required character keys.
 */
using System.Text.Json.Serialization;

namespace TorneTor.Tray.Windows.PublicLink;

public class LinkSettingsPasswordResponse
{
    [JsonPropertyName("min-length")]
    public int MinLength { get; init; }

    [JsonPropertyName("required-characters")]
    public string[] RequiredCharacters { get; init; }
}
