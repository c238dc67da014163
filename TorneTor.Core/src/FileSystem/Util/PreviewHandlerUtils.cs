/*
 * Collects the executables of registered preview handler servers from the Windows registry.
 * Handler class ids are the value names under the PreviewHandlers key in both HKLM and HKCU. Each
 * id is looked up under HKCR\CLSID in its LocalServer32 and LocalServer subkeys, and their
 * ServerExecutable value is taken.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.FileSystem.Util
{
    public static class PreviewHandlerUtils
    {
        private const string PREVIEW_HANDLERS_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PreviewHandlers";
        private const string LOCAL_SERVER_32 = "LocalServer32";
        private const string LOCAL_SERVER = "LocalServer";
        private const string SERVER_EXECUTABLE = "ServerExecutable";

        /// <summary>
        /// Duplicates are dropped on the raw registry strings, before environment variables are
        /// expanded; ToList forces the lazy registry reads to run here.
        /// </summary>
        public static List<string> GetPreviewServersFullPaths()
            => GetPreviewServers().Distinct().Select(System.Environment.ExpandEnvironmentVariables).ToList();

        private static IEnumerable<string> GetPreviewServers()
            => GetPreviewServers(Registry.LocalMachine).Concat(GetPreviewServers(Registry.CurrentUser));

        private static IEnumerable<string> GetPreviewServers(RegistryKey baseKey)
        {
            foreach (var id in GetPreviewHandlerIds(baseKey))
            {
                var server32 = GetPreviewHandlerValue(id, LOCAL_SERVER_32);
                if (server32 != null)
                {
                    yield return server32;
                }

                var server = GetPreviewHandlerValue(id, LOCAL_SERVER);
                if (server != null)
                {
                    yield return server;
                }
            }
        }

        private static IEnumerable<string> GetPreviewHandlerIds(RegistryKey baseKey)
        {
            using RegistryKey handlersKey = baseKey.OpenSubKey(PREVIEW_HANDLERS_KEY);
            // GetValueNames returns an array, so the result stays valid after the key is disposed
            // on return; a missing key gives an empty sequence.
            return handlersKey?.GetValueNames() ?? [];
        }

        private static string GetPreviewHandlerValue(string id, string name)
        {
            using RegistryKey requestHandlerKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + id + @"\" + name);
            // A missing subkey or value gives null, which the caller skips.
            return requestHandlerKey?.GetValue(SERVER_EXECUTABLE)?.ToString();
        }
    }
}
