using System.Net;
using System.Net.Http;
using TorneTor.Config;

namespace TorneTor.Utils;

/// <summary>
/// The message handler every HTTP client of the program is built on. The proxy is the process-wide
/// default one.
/// </summary>
public static class HttpClientSettings
{
    /// <summary>
    /// With the setting disableCertificateCheck every server certificate is accepted (for a server
    /// with a self-signed certificate).
    /// </summary>
    public static HttpMessageHandler CreateDefaultSocketSettings()
    {
        SocketsHttpHandler handler = new()
        {
            AutomaticDecompression = DecompressionMethods.All
        };
        if (Constants.DisableCertificateCheck)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        }

        return handler;
    }
}
