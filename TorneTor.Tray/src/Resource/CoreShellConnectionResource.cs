/*
 * Opens the settings window through a shell connection created on the intercom name from the
 * constants resource; each call makes a new connection and keeps no reference to it.
 */
using TorneTor.Communication.Shell.Client;
using TorneTor.Resource.Settings;

namespace TorneTor.Tray.Resource
{
    internal class CoreShellConnectionResource : ICoreShellConnectionResource
    {
        private readonly IConstantsResource _constantsResource;

        public CoreShellConnectionResource(IConstantsResource constantsResource)
        {
            _constantsResource = constantsResource;
        }

        public void ShowSettingsWindow()
        {
            var coreShellConnection = CoreShellConnection.Create(_constantsResource.IntercomName);
            coreShellConnection.OpenSettingsWindow();
        }
    }
}
