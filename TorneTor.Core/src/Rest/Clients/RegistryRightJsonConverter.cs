/*
 * Maps RegistryRight values to and from their wire names; reading ignores case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorneTor.Model.Registry;

namespace TorneTor.Rest.Clients;

/// <summary>
/// Rights on the wire: "none", "viewer", "editor", "manager", "owner". An unknown name reads as
/// NONE.
/// </summary>
public class RegistryRightJsonConverter : JsonConverter<RegistryRight>
{
    public override RegistryRight Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null or an unknown name such as "admin" reads as NONE; "editor" maps to EDIT and
        // "manager" to MANAGE.
        return reader.GetString()?.ToLowerInvariant() switch
        {
            "viewer" => RegistryRight.VIEWER,
            "editor" => RegistryRight.EDIT,
            "manager" => RegistryRight.MANAGE,
            "owner" => RegistryRight.OWNER,
            _ => RegistryRight.NONE
        };
    }

    public override void Write(Utf8JsonWriter writer, RegistryRight value, JsonSerializerOptions options)
    {
        // Any value other than the four named rights is written as "none", so reading it back
        // gives NONE.
        writer.WriteStringValue(value switch
        {
            RegistryRight.VIEWER => "viewer",
            RegistryRight.EDIT => "editor",
            RegistryRight.MANAGE => "manager",
            RegistryRight.OWNER => "owner",
            _ => "none"
        });
    }
}
