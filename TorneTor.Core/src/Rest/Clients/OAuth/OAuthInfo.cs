using System.Text.Json.Serialization;

namespace TorneTor.Rest.Clients.OAuth;

/// <summary>
/// A token set as the token endpoint sends it (snake_case), and as the OAuth table stores it. The
/// token endpoint does not name the user: UserId and Email are set by the client.
/// </summary>
public class OAuthInfo
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; }

    /// <summary>
    /// Lifetime of the access token in seconds, as issued; stored in the column ExpiryDate.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public long ExpiresIn { get; set; }

    [JsonIgnore]
    public string UserId { get; set; }

    [JsonIgnore]
    public string Email { get; set; }

    public OAuthInfo Copy()
    {
        return (OAuthInfo)MemberwiseClone();
    }
}
