namespace TorneTor.Rest.Clients.OAuth;

/// <summary>
/// The sign-in server and this client's registration with it.
/// </summary>
public interface IOAuthClientConfiguration
{
    string BaseAddress { get; }

    string ClientId { get; }

    string ClientSecret { get; }

    string RedirectUri { get; }

    string UserAgent { get; }

    Uri LoginPageUri { get; }

    Uri GetLoginPageUriWithMail(string email);
}
