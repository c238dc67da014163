using System.Net.Http;

namespace TorneTor.Rest.Utils;

public static class HttpRequestExceptionExtensions
{
    /// <summary>
    /// True when the request got no answer because the connection could not be made or was lost;
    /// false for an answer with an error status.
    /// </summary>
    public static bool IsConnectionError(this HttpRequestException e)
    {
        return e.HttpRequestError is HttpRequestError.ConnectionError
            or HttpRequestError.NameResolutionError
            or HttpRequestError.ProxyTunnelError
            or HttpRequestError.ResponseEnded;
    }
}
