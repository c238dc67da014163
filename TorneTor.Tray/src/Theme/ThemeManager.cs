/*
 * Makes the theme dictionary from DesktopClient.Resources the application's only merged
 * dictionary. The assembly is read from the install directory as raw bytes and loaded with
 * Assembly.Load(byte[]) before the pack URI is resolved through Application.LoadComponent. If the
 * component is not a ResourceDictionary, ApplyTheme returns and the existing merged dictionaries
 * stay as they were.
 */
using TorneTor.Common.Utils;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace TorneTor.Tray.Theme
{
    public class ThemeManager : IThemeManager
    {
        private ResourceDictionary GetThemeResourceDictionary()
        {
            LoadWithoutCache("DesktopClient.Resources.dll");
            return Application.LoadComponent(new System.Uri("/DesktopClient.Resources;component/Theme/Theme.xaml", UriKind.Relative)) as ResourceDictionary;
        }

        public void ApplyTheme(IApplication app)
        {
            var themeDictionary = GetThemeResourceDictionary();
            if (themeDictionary == null)
            {
                return;
            }

            app.Resources.MergedDictionaries.Clear();
            app.Resources.MergedDictionaries.Add(themeDictionary);
        }

        private void LoadWithoutCache(string path)
        {
            using FileStream fs = new FileStream(GetFullAssemblyPath(path), FileMode.Open, FileAccess.Read);

            byte[] buf = new byte[fs.Length];
            fs.Read(buf, 0, buf.Length);
            Assembly.Load(buf);
        }

        private string GetFullAssemblyPath(string path)
        {
            return System.IO.Path.Combine(PathUtils.GetInstallDir(), path);
        }
    }
}
