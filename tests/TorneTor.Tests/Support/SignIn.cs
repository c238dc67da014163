using System.Web;
using Ninject;
using Ninject.Syntax;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

public static class SignIn
{
    /// <summary>
    /// The login window's part of a sign-in: the server's sign-in page answers the engine's login
    /// address for the e-mail with a code, which the engine exchanges for tokens.
    /// </summary>
    public static async Task<OAuthInfo> GetTokensAsync(this IResolutionRoot kernel, string email)
    {
        var handler = (SocketsHttpHandler)HttpClientSettings.CreateDefaultSocketSettings();
        handler.AllowAutoRedirect = false;
        using HttpClient client = new(handler);
        using var response = await client.GetAsync(kernel.Get<OAuthClientConfiguration>().GetLoginPageUriWithMail(email));
        string code = HttpUtility.ParseQueryString(response.Headers.Location!.Query)["code"]!;
        return await kernel.Get<IOAuthTokenProvider>().GetOAuthTokenForCodeAsync(code, CancellationToken.None);
    }

    /// <summary>
    /// Signs an e-mail (a new one if none is given) in as the login window does: the tokens from
    /// <see cref="GetTokensAsync"/>, then <see cref="ILoginResource.LoginAsync"/> stores the account,
    /// its tenants and tokens. The database must be initialized. Returns the tokens, which name the
    /// signed-in account.
    /// </summary>
    public static async Task<OAuthInfo> SignInAsync(this IResolutionRoot kernel, string? email = null)
    {
        OAuthInfo tokens = await kernel.GetTokensAsync(email ?? $"user-{Guid.NewGuid():N}@example.test");
        await kernel.Get<ILoginResource>().LoginAsync(tokens, CancellationToken.None);
        return tokens;
    }

    public static Task<OAuthInfo> SignInAsync(this TestKernel engine, string? email = null) => engine.Kernel.SignInAsync(email);
}
