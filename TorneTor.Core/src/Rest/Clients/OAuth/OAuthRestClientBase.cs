using System.Net;
using System.Text;
using TorneTor.Utils;
using RestSharp;

namespace TorneTor.Rest.Clients.OAuth;

/// <summary>
/// Base of the token-endpoint clients: client authentication and the RestSharp client for the
/// sign-in server.
/// </summary>
public abstract class OAuthRestClientBase(IOAuthClientConfiguration configuration)
{
    protected const string TOKEN_RESOURCE = "token";

    protected readonly IOAuthClientConfiguration _configuration = configuration;

    /// <summary>
    /// Set BaseUrl before CreateClient: the client takes the options at creation.
    /// </summary>
    protected readonly RestClientOptions _options = new()
    {
        UserAgent = configuration.UserAgent
    };

    /// <summary>
    /// HTTP Basic client authentication with the form-encoded client id and secret.
    /// </summary>
    protected void AddAuthHeader(RestRequest request)
    {
        string credentials = WebUtility.UrlEncode(_configuration.ClientId) + ":" + WebUtility.UrlEncode(_configuration.ClientSecret);
        request.AddHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
    }

    protected RestClient CreateClient()
    {
        return new RestClient(new HttpClient(HttpClientSettings.CreateDefaultSocketSettings()), _options, disposeHttpClient: true);
    }

    /// <summary>
    /// Throws the REST exception matching a response that is not 200.
    /// </summary>
    protected static void ValidateResponseIsOk(RestResponse response)
    {
        if (response.StatusCode != HttpStatusCode.OK || response.ResponseStatus != ResponseStatus.Completed)
        {
            throw RestErrorMapper.ToException(response);
        }
    }
}
