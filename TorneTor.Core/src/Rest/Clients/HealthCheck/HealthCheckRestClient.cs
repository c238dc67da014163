/*
 * Asks the server's "health" resource whether it is up, with no user token, and reads the string
 * field "status" from the JSON body.
 */
using System.Text.Json;
using TorneTor.Utils;
using RestSharp;

namespace TorneTor.Rest.Clients.HealthCheck;

/// <summary>
/// The health check needs no user and no token.
/// </summary>
public class HealthCheckRestClient(IRestClientConfiguration configuration) : IHealthCheckRestClient
{
    private const string HEALTHY = "ok";

    public async Task<bool> IsHealthyAsync(CancellationToken cToken)
    {
        RestClientOptions options = new(configuration.BaseAddress)
        {
            UserAgent = configuration.UserAgent
        };
        using RestClient client = new(new HttpClient(HttpClientSettings.CreateDefaultSocketSettings()), options, disposeHttpClient: true);
        RestResponse response = await client.ExecuteAsync(new RestRequest("health"), cToken);
        // Status code 0 means no answer arrived, so the mapper throws NotConnectedException or
        // RestClientException instead of returning false.
        if (response.StatusCode == 0)
        {
            throw RestErrorMapper.ToException(response);
        }

        // An error status returns false without parsing the body; a success is healthy only when
        // "status" equals "ok".
        return response.IsSuccessful
            && JsonDocument.Parse(response.Content!).RootElement.GetProperty("status").GetString() == HEALTHY;
    }
}
