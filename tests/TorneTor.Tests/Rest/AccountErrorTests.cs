/*
 * Tests that account errors from the test server change the locally stored user and reach the
 * caller as exceptions. Each test signs in a new user, then changes that user or its tenant on the
 * server through the /_test routes. It then makes a REST call that the server refuses, and reads
 * the user back from the in-memory user table.
 */
using System.Net;
using System.Text.Json;
using Ninject;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Rest;

/// <summary>
/// The server's account errors reach the user's stored status and role (RestClientErrorHandler),
/// and the caller gets the matching exception.
/// </summary>
[Collection(EngineCollection.Name)]
public class AccountErrorTests(ServerFixture server)
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own kernel and its
    /// own in-memory tables, while the server fixture is shared across the collection.
    /// </summary>
    private readonly StandardKernel _kernel = RestClientKernel.Create();

    [Fact]
    public async Task ABlockedUserIsStoredAsBlocked()
    {
        string userId = await _kernel.SignInNewUserAsync(server);
        // Only the server learns of the block; the local row still says active until the refused
        // call is handled.
        await server.CallAsync(HttpMethod.Put, $"/_test/users/{userId}", new { Status = "blocked" });

        // xUnit's ThrowsAsync matches the exact exception type, not a subclass.
        await Assert.ThrowsAsync<ForbiddenException>(() => GetSelfAsync(userId));

        // The status is read after the call has failed, so the error handling must have written it
        // by the time the task faulted.
        Assert.Equal("blocked", (await LoadUserAsync(userId)).Status);
    }

    [Fact]
    public async Task AUserOfAnExpiredTenantOrWithARevokedTokenIsStoredAsDeleted()
    {
        JsonElement tenant = await server.CallAsync(HttpMethod.Post, "/_test/tenants", new { Name = "Expiring " + Guid.NewGuid() });
        string tenantId = tenant.GetProperty("id").GetString()!;
        string expiredUserId = await _kernel.SignInNewUserAsync(server, tenantId);
        // A second user in the default tenant, so both ways of losing an account are checked in
        // one test.
        string deletedUserId = await _kernel.SignInNewUserAsync(server);
        await server.CallAsync(HttpMethod.Put, $"/_test/tenants/{tenantId}", new { Expired = true });
        await server.CallAsync(HttpMethod.Put, $"/_test/users/{deletedUserId}", new { Status = "deleted" });

        // The expired tenant is refused with Forbidden, yet both users end up stored as deleted.
        await Assert.ThrowsAsync<ForbiddenException>(() => GetSelfAsync(expiredUserId));
        // The token is unknown and cannot be refreshed any more.
        await Assert.ThrowsAsync<UnauthorizedException>(() => GetSelfAsync(deletedUserId));

        Assert.Equal("deleted", (await LoadUserAsync(expiredUserId)).Status);
        Assert.Equal("deleted", (await LoadUserAsync(deletedUserId)).Status);
    }

    [Fact]
    public async Task AGuestRefusedAnActionIsStoredAsGuest()
    {
        string userId = await _kernel.SignInNewUserAsync(server);
        await server.CallAsync(HttpMethod.Put, $"/_test/users/{userId}", new { Role = "guest" });

        var refused = await Assert.ThrowsAsync<ForbiddenException>(() =>
            _kernel.Get<ICollectionsRestClient>().CreateCollectionAsync(userId, "Guest " + Guid.NewGuid(), CancellationToken.None));

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // Checks the code carried in the error body as well as the HTTP status.
        Assert.Equal(200, refused.ErrorResponse.Code);
        Assert.Equal("guest", (await LoadUserAsync(userId)).Role);
        // A refused guest keeps its active status; only the role is updated locally.
        Assert.Equal("active", (await LoadUserAsync(userId)).Status);
    }

    private Task<BaseUserData> GetSelfAsync(string userId)
    {
        // The user asks for its own data, so the same id is passed as both the signed-in user and
        // the user looked up.
        return _kernel.Get<IUserRestClient>().GetUserDataAsync(userId, userId, CancellationToken.None);
    }

    private Task<UserData> LoadUserAsync(string userId)
    {
        return _kernel.Get<IUserPersistence>().LoadUserAsync(userId, CancellationToken.None);
    }
}
