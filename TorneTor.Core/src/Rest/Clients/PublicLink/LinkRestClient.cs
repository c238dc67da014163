/*
 * Download links are the shared link operations of the base, bound to the "links" route.
 */
using TorneTor.Rest.Clients.OAuth;

namespace TorneTor.Rest.Clients.PublicLink;

public class LinkRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : LinkRestClientBase("links", configuration, oAuthInfoProvider, errorHandler), ILinkRestClient;
