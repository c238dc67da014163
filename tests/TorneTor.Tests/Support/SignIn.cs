using System.Web;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

public static class SignIn
{
    /// <summary>
    /// Signs an e-mail in as the login window does: the server's sign-in page answers the engine's
    /// login address with a code, the engine exchanges it for tokens and
    /// <see cref="ILoginResource.LoginAsync"/> stores the account, its tenants and tokens. The
    /// database must be initialized. Returns the tokens, which name the signed-in account.
    /// </summary>
    public static async Task<OAuthInfo> SignInAsync(this TestKernel engine, string? email = null)
    {
        email ??= $"user-{Guid.NewGuid():N}@example.test";
        var handler = (SocketsHttpHandler)HttpClientSettings.CreateDefaultSocketSettings();
        handler.AllowAutoRedirect = false;
        using HttpClient client = new(handler);
        using var response = await client.GetAsync(engine.Get<OAuthClientConfiguration>().GetLoginPageUriWithMail(email));
        string code = HttpUtility.ParseQueryString(response.Headers.Location!.Query)["code"]!;

        OAuthInfo tokens = await engine.Get<IOAuthTokenProvider>().GetOAuthTokenForCodeAsync(code, CancellationToken.None);
        await engine.Get<ILoginResource>().LoginAsync(tokens, CancellationToken.None);
        return tokens;
    }
}
