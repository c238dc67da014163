using System.Net;
using System.Net.Http;

namespace TorneTor.Utils
{
    /// <summary>
    /// Sets the proxy every HTTP client of the process uses unless it is given its own: the
    /// system's proxy (with the given credentials, else the user's network credentials), or none.
    /// </summary>
    public class ProxySettingsUtils : IProxySettingsUtils
    {
        /// <summary>
        /// The system's proxy as the process found it at start, before any setting replaced it.
        /// </summary>
        private static readonly IWebProxy _systemProxy = HttpClient.DefaultProxy;

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ProxySettingsUtils));

        public void ApplyProxySettings(bool useDefaultProxy, string userName, string password)
        {
            if (!useDefaultProxy)
            {
                // A proxy without an address sends every request directly.
                HttpClient.DefaultProxy = new WebProxy();
                _logger.Debug("Proxy disabled.");
                return;
            }

            _systemProxy.Credentials = string.IsNullOrEmpty(userName)
                ? CredentialCache.DefaultCredentials
                : new NetworkCredential(userName, password);
            HttpClient.DefaultProxy = _systemProxy;
            _logger.Debug($"Using the system's proxy{(string.IsNullOrEmpty(userName) ? "" : " with the configured credentials")}.");
        }

        /// <summary>
        /// Null when the proxy is not used, or the system's proxy sends the target directly.
        /// </summary>
        public string GetDefaultProxyAddress(bool useDefaultProxy, Uri targetUri)
        {
            if (!useDefaultProxy || _systemProxy.IsBypassed(targetUri))
            {
                return null;
            }

            Uri proxyUri = _systemProxy.GetProxy(targetUri);
            return proxyUri == null || proxyUri == targetUri ? null : proxyUri.ToString();
        }
    }
}
