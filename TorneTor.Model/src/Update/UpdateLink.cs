namespace TorneTor.Model.Update;

/// <summary>
/// Where one build of an update is downloaded from, with the SHA-512 of the bundle as hex.
/// </summary>
public class UpdateLink
{
    public string Url { get; set; }

    public string Sha512 { get; set; }
}
