/*
 * HttpClient for update checks. It sends product and update-check User-Agent entries and an
 * Accept-Encoding of "utf-8", and exposes its headers and GetStringAsync through explicit
 * IUpdateCheckWebClient members.
 */
using System.Net.Http.Headers;
using TorneTor.Utils;

namespace TorneTor.Rest.Clients.Update;

public class UpdateCheckWebClient : HttpClient, IUpdateCheckWebClient
{
    public UpdateCheckWebClient() : base(HttpClientSettings.CreateDefaultSocketSettings())
    {
        DefaultRequestHeaders.UserAgent.Add(UserAgentUtils.GetProductInfoHeaderValue());
        DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("utf-8"));
        DefaultRequestHeaders.UserAgent.Add(UserAgentUtils.GetUpdateCheckCommentSection());
    }

    HttpRequestHeaders IUpdateCheckWebClient.DefaultRequestHeaders => DefaultRequestHeaders;

    Task<string> IUpdateCheckWebClient.GetStringAsync(string requestUri, CancellationToken cToken)
    {
        // Forwards to HttpClient's own GetStringAsync, which throws HttpRequestException for
        // non-success status codes.
        return base.GetStringAsync(requestUri, cToken);
    }
}
