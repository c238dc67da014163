using System.Net;
using System.Text.Json;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;
using log4net;
using RestSharp;
using RestSharp.Serializers.Json;

namespace TorneTor.Rest.Clients;

/// <summary>
/// Base of the document-API clients. Every request acts for a user: it carries that user's bearer
/// token as the request parameter "Authorization" (the error handler reads it back). A 401 is
/// answered by refreshing the token once and repeating the request; any other failure is first
/// shown to the error handler (account errors) and then thrown as the matching REST exception.
/// </summary>
public abstract class RestClientBase(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
{
    private const string AUTHORIZATION = "Authorization";
    private const string BEARER = "Bearer ";

    private static readonly ILog _logger = LogManager.GetLogger(typeof(RestClientBase));

    /// <summary>
    /// The document API's JSON: kebab-case names, rights by name.
    /// </summary>
    protected static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.KebabCaseLower,
        Converters = { new RegistryRightJsonConverter() }
    };

    protected readonly IRestClientConfiguration _configuration = configuration;

    /// <summary>
    /// Sends the request with the token stored for the user and returns the successful response.
    /// </summary>
    protected async Task<RestResponse> ExecuteAsync(string userId, RestRequest request, CancellationToken cToken)
    {
        OAuthInfo oAuthInfo = await oAuthInfoProvider.GetOAuthInfoAsync(userId, cToken);
        return await ExecuteAsync(oAuthInfo, request, cToken);
    }

    protected async Task<T> ExecuteAsync<T>(string userId, RestRequest request, CancellationToken cToken)
    {
        return Deserialize<T>(await ExecuteAsync(userId, request, cToken));
    }

    /// <summary>
    /// Sends the request with the given token, e.g. one not stored yet during sign-in.
    /// </summary>
    protected async Task<RestResponse> ExecuteAsync(OAuthInfo oAuthInfo, RestRequest request, CancellationToken cToken)
    {
        RestResponse response = await SendAsync(oAuthInfo, request, cToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            OAuthInfo refreshedOAuthInfo = await errorHandler.RefreshTokenAsync(oAuthInfo, cToken);
            if (refreshedOAuthInfo != null)
            {
                response = await SendAsync(refreshedOAuthInfo, request, cToken);
            }
        }

        await ThrowIfFailedAsync(response, cToken);
        return response;
    }

    /// <summary>
    /// Sends a GET whose body is streamed: the response is handed over as soon as its headers
    /// arrive, and the returned message owns the connection (dispose it, and the client, after
    /// reading).
    /// </summary>
    protected async Task<(HttpClient Client, HttpResponseMessage Message)> SendStreamingAsync(string userId, RestRequest request, CancellationToken cToken)
    {
        OAuthInfo oAuthInfo = await oAuthInfoProvider.GetOAuthInfoAsync(userId, cToken);
        HttpClient httpClient = CreateHttpClient();
        try
        {
            HttpResponseMessage message = await SendStreamingAsync(httpClient, oAuthInfo, request, cToken);
            if (message.StatusCode == HttpStatusCode.Unauthorized)
            {
                OAuthInfo refreshedOAuthInfo = await errorHandler.RefreshTokenAsync(oAuthInfo, cToken);
                if (refreshedOAuthInfo != null)
                {
                    message.Dispose();
                    message = await SendStreamingAsync(httpClient, refreshedOAuthInfo, request, cToken);
                }
            }

            if (!message.IsSuccessStatusCode)
            {
                // Read like any other answer, so the account errors and the exception mapping apply.
                RestResponse response = new(request)
                {
                    StatusCode = message.StatusCode,
                    Content = await message.Content.ReadAsStringAsync(cToken),
                    ResponseStatus = ResponseStatus.Completed,
                    IsSuccessStatusCode = false,
                    Headers = message.Headers.Select(h => new HeaderParameter(h.Key, string.Join(",", h.Value))).ToList()
                };
                message.Dispose();
                await ThrowIfFailedAsync(response, cToken);
            }

            return (httpClient, message);
        }
        catch
        {
            httpClient.Dispose();
            throw;
        }
    }

    protected static T Deserialize<T>(RestResponse response)
    {
        return response.RawBytes is { Length: > 0 } ? JsonSerializer.Deserialize<T>(response.RawBytes, JsonOptions) : default;
    }

    /// <summary>
    /// Maps a failed response to its exception; clients with their own error ids override it.
    /// </summary>
    protected virtual Exception CreateException(RestResponse response)
    {
        return RestErrorMapper.ToException(response);
    }

    private async Task ThrowIfFailedAsync(RestResponse response, CancellationToken cToken)
    {
        if (response.IsSuccessful)
        {
            return;
        }

        if (response.StatusCode != 0)
        {
            await errorHandler.ValidateResponseAsync(response, cToken);
        }

        Exception exception = CreateException(response);
        _logger.Warn(exception.Message);
        throw exception;
    }

    private async Task<RestResponse> SendAsync(OAuthInfo oAuthInfo, RestRequest request, CancellationToken cToken)
    {
        request.AddOrUpdateHeader(AUTHORIZATION, BEARER + oAuthInfo.AccessToken);
        using RestClient client = CreateClient();
        return await client.ExecuteAsync(request, cToken);
    }

    private async Task<HttpResponseMessage> SendStreamingAsync(HttpClient httpClient, OAuthInfo oAuthInfo, RestRequest request, CancellationToken cToken)
    {
        request.AddOrUpdateHeader(AUTHORIZATION, BEARER + oAuthInfo.AccessToken);
        using RestClient client = new(_configuration.BaseAddress);
        using HttpRequestMessage message = new(HttpMethod.Get, client.BuildUri(request));
        foreach (Parameter header in request.Parameters.Where(p => p.Type == ParameterType.HttpHeader))
        {
            message.Headers.TryAddWithoutValidation(header.Name!, header.Value!.ToString());
        }

        message.Headers.UserAgent.ParseAdd(_configuration.UserAgent);
        try
        {
            return await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cToken);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // Reported like RestSharp reports a request without an answer.
            throw CreateException(new RestResponse(request)
            {
                ResponseStatus = e is OperationCanceledException ? ResponseStatus.Aborted : ResponseStatus.Error,
                ErrorMessage = e.Message,
                ErrorException = e
            });
        }
    }

    private RestClient CreateClient()
    {
        RestClientOptions options = new(_configuration.BaseAddress)
        {
            UserAgent = _configuration.UserAgent
        };
        return new RestClient(CreateHttpClient(), options, disposeHttpClient: true,
            configureSerialization: s => s.UseSystemTextJson(JsonOptions));
    }

    private static HttpClient CreateHttpClient()
    {
        return new HttpClient(HttpClientSettings.CreateDefaultSocketSettings());
    }
}
