/*
 * Applies proxy settings and credentials, and looks up the default proxy address for a target URI.
 */
namespace TorneTor.Utils
{
    public interface IProxySettingsUtils
    {
        void ApplyProxySettings(bool useDefaultProxy, string userName, string password);

        string GetDefaultProxyAddress(bool useDefaultProxy, System.Uri targetUri);
    }
}
