/*
 * Creates, reads, changes and deletes public links of a document through the link resource,
 * against the fixture server. Each test gets a new signed-in engine with one collection holding a
 * small text document, and disposes that engine through a using discard. One test downloads the
 * document through its link with a plain HttpClient. Another sets the tenant's link policy through
 * a test endpoint, checks the refusals' bodies, and sets a lenient policy again in finally.
 */
using System.Text.Json;
using TorneTor.Model.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.PublicLink;
using TorneTor.Rest.Exceptions;
using TorneTor.Tests.Support;
using TorneTor.Tray.Windows.PublicLink;

namespace TorneTor.Tests.Services;

/// <summary>
/// The public link of a document through ILinkResource, as the link creator window uses it.
/// </summary>
[Collection(EngineCollection.Name)]
public class LinkTests(ServerFixture server)
{
    /// <summary>
    /// The engine is returned undisposed; the caller owns it.
    /// </summary>
    private async Task<(TestKernel Engine, string UserId, string Document)> SignedInWithDocumentAsync()
    {
        var engine = new TestKernel();
        string userId = (await engine.StartSignedInAsync()).UserId;
        string collection = await server.CreateCollectionAsync(userId, "Links-" + Guid.NewGuid().ToString("N")[..8]);
        string document = await server.CreateDocumentAsync(userId, collection, "shared.txt", "public bytes");
        return (engine, userId, document);
    }

    private string TenantOf(string userId)
    {
        // The store is read under its Gate lock; Users is keyed by user id.
        lock (server.Server.Store.Gate)
        {
            return server.Server.Store.Users[userId].TenantId;
        }
    }

    [Fact]
    public async Task APublicLinkOfADocumentIsMadeAndServesTheDocumentWithItsPassword()
    {
        var (engine, userId, document) = await SignedInWithDocumentAsync();
        using var _ = engine;
        var links = engine.Get<ILinkResource>();
        // Midnight UTC, seven days ahead.
        var expiry = DateTime.UtcNow.Date.AddDays(7);

        Link link = await links.CreateLinkAsync(userId, document, RegistryType.Document,
            new LinkAccessControl { Password = "Secret-1", ExpiryDate = expiry, DownloadLimit = 3 }, CancellationToken.None);

        Assert.True(link.HasPassword);
        Assert.Equal(3, link.DownloadLimit);
        // The returned expiry is converted to UTC before it is compared with the UTC date that was
        // sent.
        Assert.Equal(expiry, link.ExpiryDate?.ToUniversalTime());
        // Reading the link by document gives back the link just created.
        Assert.Equal(link.Id, (await links.GetLinkAsync(userId, document, RegistryType.Document, CancellationToken.None)).Id);
        using HttpClient client = new(TorneTor.Utils.HttpClientSettings.CreateDefaultSocketSettings());
        // The link serves the document's bytes once the password is passed as a query parameter.
        Assert.Equal("public bytes"u8.ToArray(), await client.GetByteArrayAsync(link.Url + "?password=Secret-1"));
    }

    [Fact]
    public async Task AChangedLinkIsReadBackAndADeletedLinkIsGone()
    {
        var (engine, userId, document) = await SignedInWithDocumentAsync();
        using var _ = engine;
        var links = engine.Get<ILinkResource>();
        Link link = await links.CreateLinkAsync(userId, document, RegistryType.Document, new LinkAccessControl(), CancellationToken.None);

        // Only the download limit is set; the link was created without a password, so none is
        // expected afterwards.
        await links.UpdateLinkAsync(userId, link.Id, new LinkAccessControl { DownloadLimit = 1 }, CancellationToken.None);
        Link changed = await links.GetLinkAsync(userId, document, RegistryType.Document, CancellationToken.None);
        await links.DeleteLinkAsync(userId, document, link.Id, CancellationToken.None);

        Assert.Equal(1, changed.DownloadLimit);
        Assert.False(changed.HasPassword);
        // After deletion, reading the link yields null, while updating it throws
        // NotFoundException.
        Assert.Null(await links.GetLinkAsync(userId, document, RegistryType.Document, CancellationToken.None));
        await Assert.ThrowsAsync<NotFoundException>(() => links.UpdateLinkAsync(userId, link.Id, new LinkAccessControl(), CancellationToken.None));
    }

    [Fact]
    public async Task ALinkAgainstTheTenantsLinkSettingsIsRefusedWithWhatTheSettingsDemand()
    {
        var (engine, userId, document) = await SignedInWithDocumentAsync();
        using var _ = engine;
        var links = engine.Get<ILinkResource>();
        // The policy demands a password of at least 10 characters with a digit.
        await server.CallAsync(HttpMethod.Put, $"/_test/tenants/{TenantOf(userId)}/link-policy",
            new { MandatoryFields = new[] { "password" }, Password = new { MinLength = 10, RequiredCharacters = new[] { "digit" } } });
        try
        {
            // Empty access control lacks the mandatory password.
            var missing = await Assert.ThrowsAsync<BadRequestException>(() => links.CreateLinkAsync(userId, document, RegistryType.Document,
                new LinkAccessControl(), CancellationToken.None));
            var weak = await Assert.ThrowsAsync<BadRequestException>(() => links.CreateLinkAsync(userId, document, RegistryType.Document,
                new LinkAccessControl { Password = "short" }, CancellationToken.None));
            // "long enough 1" has 13 characters including a digit, so it meets the policy.
            Link link = await links.CreateLinkAsync(userId, document, RegistryType.Document,
                new LinkAccessControl { Password = "long enough 1" }, CancellationToken.None);

            // The window reads the refusal's body as the link settings the server demands.
            var settings = JsonSerializer.Deserialize<LinkSettingsErrorResponse>(missing.Content)!;
            Assert.Equal(["password"], settings.MandatoryFields);
            Assert.Equal(10, settings.PasswordRequirements.MinLength);
            Assert.Equal(["digit"], JsonSerializer.Deserialize<LinkSettingsErrorResponse>(weak.Content)!.PasswordRequirements.RequiredCharacters);
            Assert.True(link.HasPassword);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests on the shared server do not meet
            // the strict policy.
            await server.CallAsync(HttpMethod.Put, $"/_test/tenants/{TenantOf(userId)}/link-policy", new { MandatoryFields = Array.Empty<string>(), Password = new { MinLength = 8, RequiredCharacters = Array.Empty<string>() } });
        }
    }
}
