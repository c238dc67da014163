namespace TorneTor.Service.Upload.Endpoints;

/// <summary>
/// Uploads a locally created document.
/// </summary>
public interface IDocumentCreatedEndpoint : IUpstreamEndpoint
{
}
