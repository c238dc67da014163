/*
 * HttpClient for update downloads, tagged with product and update-download User-Agent entries; the
 * interface's GetAsync forwards to HttpClient's own overload.
 */
using TorneTor.Utils;

namespace TorneTor.Rest.Clients.Update;

public class UpdateDownloadWebClient : HttpClient, IUpdateDownloadWebClient
{
    public UpdateDownloadWebClient() : base(HttpClientSettings.CreateDefaultSocketSettings())
    {
        DefaultRequestHeaders.UserAgent.Add(UserAgentUtils.GetProductInfoHeaderValue());
        DefaultRequestHeaders.UserAgent.Add(UserAgentUtils.GetUpdateDownloadCommentSection());
    }

    Task<HttpResponseMessage> IUpdateDownloadWebClient.GetAsync(string url, HttpCompletionOption options, CancellationToken cToken)
    {
        // Passing HttpCompletionOption.ResponseHeadersRead lets callers stream the body instead of
        // buffering it all.
        return GetAsync(url, options, cToken);
    }
}
