/*
 * HttpClient for sending reports, built from the default socket settings and tagged with a product
 * User-Agent plus a send-report comment section.
 */
using TorneTor.Utils;

namespace TorneTor.Rest.Clients;

public class SendReportHttpClient : HttpClient
{
    public SendReportHttpClient() : base(HttpClientSettings.CreateDefaultSocketSettings())
    {
        DefaultRequestHeaders.UserAgent.Add(UserAgentUtils.GetProductInfoHeaderValue());
        DefaultRequestHeaders.UserAgent.Add(UserAgentUtils.GetSendReportCommentSection());
    }
}
