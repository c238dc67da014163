/*
 * Upload links use the shared link operations of the base under the "upload-links" route.
 */
using TorneTor.Rest.Clients.OAuth;

namespace TorneTor.Rest.Clients.PublicLink;

public class UploadLinkRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : LinkRestClientBase("upload-links", configuration, oAuthInfoProvider, errorHandler), IUploadLinkRestClient;
