using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Resource.Settings;
using TorneTor.Rest.Clients.HealthCheck;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resources
{
    /// <summary>
    /// Asks the server's health check. The proxy is the process-wide one: the stored settings, or for
    /// a test with given values those values until the test ends, when the stored settings are applied
    /// again.
    /// </summary>
    public class TestConnectionResource : ITestConnectionResource
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TestConnectionResource));

        private readonly IHealthCheckRestClient _healthCheckRestClient;
        private readonly ISettingsResource _settingsResource;
        private readonly IProxySettingsUtils _proxySettingsUtils;

        public TestConnectionResource(IHealthCheckRestClient healthCheckRestClient, ISettingsResource settingsResource,
            IProxySettingsUtils proxySettingsUtils)
        {
            _healthCheckRestClient = healthCheckRestClient;
            _settingsResource = settingsResource;
            _proxySettingsUtils = proxySettingsUtils;
        }

        public Task<bool> TestConnectionWithCurrentSettingsAsync()
        {
            _settingsResource.ApplyProxySettings();
            return IsHealthyAsync(CancellationToken.None);
        }

        public async Task<bool> TestConnectionAsync(bool useDefaultProxy, string username, SecureString password)
        {
            string plainPassword = password == null ? null : new NetworkCredential(string.Empty, password).Password;
            _proxySettingsUtils.ApplyProxySettings(useDefaultProxy, username, plainPassword);
            try
            {
                return await IsHealthyAsync(CancellationToken.None);
            }
            finally
            {
                _settingsResource.ApplyProxySettings();
            }
        }

        /// <summary>
        /// False when the server cannot be reached or does not answer that it is up.
        /// </summary>
        private async Task<bool> IsHealthyAsync(CancellationToken cToken)
        {
            try
            {
                bool isHealthy = await _healthCheckRestClient.IsHealthyAsync(cToken);
                _logger.Debug($"Connection test: the server is {(isHealthy ? "up" : "not healthy")}.");
                return isHealthy;
            }
            catch (NotConnectedException ex)
            {
                _logger.Debug($"Connection test: the server cannot be reached: {ex.Message}");
                return false;
            }
        }
    }
}
