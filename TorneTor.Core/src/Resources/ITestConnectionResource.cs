/*
 * Tests a connection with the current settings, or with a given proxy choice and credentials.
 */
using System.Security;
using System.Threading.Tasks;

namespace TorneTor.Resources
{
    public interface ITestConnectionResource
    {
        Task<bool> TestConnectionWithCurrentSettingsAsync();

        Task<bool> TestConnectionAsync(bool useDefaultProxy, string username, SecureString password);
    }
}
