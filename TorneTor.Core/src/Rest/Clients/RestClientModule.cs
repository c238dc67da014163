/*
 * Registers the REST layer with Ninject. Configuration objects, the error handler, the stream
 * wrapper, the OAuth configuration and the info provider live as singletons. The OAuth clients and
 * every resource-specific client, including the HttpClient-derived update clients, get Ninject's
 * default transient scope: a new instance per resolution.
 */
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Groups;
using TorneTor.Rest.Clients.HealthCheck;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.PublicLink;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.Update;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Wrapper;
using Ninject.Modules;

namespace TorneTor.Rest.Clients;

public class RestClientModule : NinjectModule
{
    public override void Load()
    {
        Bind<IRestClientConfiguration>().To<RestClientConfiguration>().InSingletonScope();
        // Being a singleton, the error handler keeps the one IOAuthRestClient it received at
        // construction, even though that binding is transient.
        Bind<IRestClientErrorHandler>().To<RestClientErrorHandler>().InSingletonScope();
        Bind<IStreamWrapper>().To<StreamWrapperProvider>().InSingletonScope();

        Bind<IOAuthClientConfiguration>().To<OAuthClientConfiguration>().InSingletonScope();
        Bind<IOAuthInfoProvider>().To<OAuthInfoProvider>().InSingletonScope();
        Bind<IOAuthRestClient>().To<OAuthRestClient>();
        Bind<IOAuthTokenProvider>().To<OAuthTokenProviderRestClient>();

        Bind<IDocumentRestClient>().To<DocumentRestClient>();
        Bind<IDocumentsRestClient>().To<DocumentsRestClient>();
        Bind<ICollectionRestClient>().To<CollectionRestClient>();
        Bind<ICollectionsRestClient>().To<CollectionsRestClient>();
        Bind<IFolderRestClient>().To<FolderRestClient>();
        Bind<IFoldersRestClient>().To<FoldersRestClient>();
        Bind<IUserRestClient>().To<UserRestClient>();
        Bind<ITenantsRestClient>().To<TenantsRestClient>();
        Bind<ITimelineRestClient>().To<TimelineRestClient>();
        Bind<ILinkRestClient>().To<LinkRestClient>();
        Bind<IUploadLinkRestClient>().To<UploadLinkRestClient>();
        Bind<ILinksRestClient>().To<LinksRestClient>();
        Bind<IHealthCheckRestClient>().To<HealthCheckRestClient>();
        Bind<IGroupRestClient>().To<GroupRestClient>();
        Bind<ITenantSettingsRestClient>().To<TenantSettingsRestClient>();
        Bind<IUserSettingsRestClient>().To<UserSettingsRestClient>();
        // Each resolution of these two bindings constructs a new client, running its constructor
        // and header setup again.
        Bind<IUpdateCheckWebClient>().To<UpdateCheckWebClient>();
        Bind<IUpdateDownloadWebClient>().To<UpdateDownloadWebClient>();
    }
}
