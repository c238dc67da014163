using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using TorneTor.Config;
using TorneTor.Resources;

namespace TorneTor.Utils;

/// <summary>
/// The user agent the client sends: product and version, then a comment naming the system or the
/// purpose of the request.
/// </summary>
public static class UserAgentUtils
{
    /// <summary>
    /// Used when no version is installed, e.g. in a development build.
    /// </summary>
    private const string UNKNOWN_VERSION = "0.0.0.0";

    /// <summary>
    /// E.g. "TorneTor/1.2.3.4 (Microsoft Windows NT 10.0.19045.0; X64)".
    /// </summary>
    public static string GetUserAgentString()
    {
        return $"{GetProductInfoHeaderValue()} ({Environment.OSVersion.VersionString}; {RuntimeInformation.OSArchitecture})";
    }

    public static ProductInfoHeaderValue GetProductInfoHeaderValue()
    {
        return new ProductInfoHeaderValue(Assets.ApplicationName, Constants.ApplicationVersion ?? UNKNOWN_VERSION);
    }

    public static ProductInfoHeaderValue GetSendReportCommentSection()
    {
        return new ProductInfoHeaderValue("(error report)");
    }

    public static ProductInfoHeaderValue GetUpdateCheckCommentSection()
    {
        return new ProductInfoHeaderValue("(update check)");
    }

    public static ProductInfoHeaderValue GetUpdateDownloadCommentSection()
    {
        return new ProductInfoHeaderValue("(update download)");
    }
}
