/*
 * JSON shape that binds the "mandatory-fields" list and the nested "password" rules object; a
 * property absent from the JSON stays null.
 */
using System.Text.Json.Serialization;

namespace TorneTor.Tray.Windows.PublicLink;

public class LinkSettingsErrorResponse
{
    [JsonPropertyName("mandatory-fields")]
    public string[] MandatoryFields { get; init; }

    [JsonPropertyName("password")]
    public LinkSettingsPasswordResponse PasswordRequirements { get; init; }
}
