namespace TorneTor.Rest.Clients;

/// <summary>
/// Values of the "fields" query parameter that select which parts of an item the server sends.
/// </summary>
public static class RestRequestFields
{
    public const string Metadata = "metadata";
}
