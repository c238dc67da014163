namespace TorneTor.Rest.Clients;

/// <summary>
/// Where a REST client sends its requests and how it names itself.
/// </summary>
public interface IRestClientConfiguration
{
    /// <summary>
    /// Absolute https address without a trailing slash.
    /// </summary>
    string BaseAddress { get; }

    string UserAgent { get; }
}
