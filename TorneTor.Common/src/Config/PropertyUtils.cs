/*
 * Reads configuration values by key from ConfigurationManager.AppSettings, converts them, and
 * loads config files into that same collection. EnsureLoadPropertiesFile finds the base file in
 * the install directory and copies its settings in. LoadDeveloperProperties does the same for an
 * optional file and overwrites keys already present, so for each key the last file loaded wins.
 */
using System;
using System.IO;
using TorneTor.Common.Utils;
using System.Configuration;

namespace TorneTor.Config {
    public static class PropertyUtils {

        private const string CONFIG_FILE_NAME = "desktopclient.app.config";

        public static string GetProperty(string key) {
            // Null when no loaded file defines the key.
            return ConfigurationManager.AppSettings[key];
        }


        public static string GetPathProperty(string key) {
            string pathProperty = GetProperty(key);
            if (pathProperty == null) {
                return null;
            }
            // Expands %VAR% references, then resolves the result to an absolute path, so a
            // relative value resolves against the current working directory; literal {0}
            // placeholders pass through for a later string.Format.
            return ToAbsolutePathWithDriveLetter(pathProperty);
        }


        private static string ToAbsolutePathWithDriveLetter(string path) {
            return System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        }


        public static int GetIntProperty(string key) {
            // Convert.ToInt32 maps a null (missing) value to 0 and throws FormatException for
            // non-numeric text.
            return Convert.ToInt32(GetProperty(key));
        }


        public static long GetLongProperty(string key) {
            return Convert.ToInt64(GetProperty(key));
        }


        public static bool GetBoolValue(string key, bool defaultValue = false) {
            // TryParse accepts True or False in any letter case, with surrounding whitespace;
            // anything else, including null and "1", yields defaultValue.
            return Boolean.TryParse(GetProperty(key), out var value) ? value : defaultValue;
        }

        public static Guid GetGuidProperty(string key)
        {
            return new Guid(key);
        }


        public static Version GetVersionProperty(string key) {
            return new Version(key);
        }


        public static bool LoadDeveloperProperties(string configFilePath)
        {
            // Returns false instead of throwing when the file is absent, unlike
            // EnsureLoadPropertiesFile.
            return System.IO.File.Exists(configFilePath) && LoadPropertiesFile(configFilePath);
        }


        public static string GetConfigFilePath(string configFileName) {
            string installDir = PathUtils.GetInstallDir();
            if (string.IsNullOrWhiteSpace(installDir)) {
                // PropertiesLoadException is private, so callers outside this class can catch it
                // only as Exception.
                throw new PropertiesLoadException("Failed to determine executing assembly location");
            }
            var filePath = System.IO.Path.Combine(installDir, configFileName);

            if (!File.Exists(filePath)) {
                throw new PropertiesLoadException("Properties file not found @ '" + filePath + "'");
            }

            return filePath;
        }


        public static void EnsureLoadPropertiesFile()
        {
            LoadPropertiesFile(GetConfigFilePath(CONFIG_FILE_NAME));
        }


        private static bool LoadPropertiesFile(string filePath) {
            if (!File.Exists(filePath)) {
                throw new PropertiesLoadException("Properties file not found: " + filePath);
            }

            var configMap = new ExeConfigurationFileMap { ExeConfigFilename = filePath };

            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap: configMap,
                                                                         userLevel: ConfigurationUserLevel.None);
            foreach (string key in config.AppSettings.Settings.AllKeys)
            {
                // Writes into the process-wide collection that GetProperty reads, and overwrites a
                // key that is already present.
                ConfigurationManager.AppSettings[key] = config.AppSettings.Settings[key].Value;

            }

            // True when the file held at least one setting; an empty file still loads but returns
            // false.
            return config.AppSettings.Settings.Count > 0;
        }

        private class PropertiesLoadException : System.Exception {
            public PropertiesLoadException(string message)
                : base(message) {
            }
        }

    }

}
