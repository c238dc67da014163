/*
 * Reads, writes and deletes app settings in the Windows registry through a replaceable
 * IWindowsRegistryIO. Settings live under four keys: a policies key and an app key, each in both
 * HKCU and HKLM. Lookups by name go through GetValueFromAppRegistry, which checks policies HKLM,
 * then policies HKCU, then app HKCU, then app HKLM, and returns the first non-null value. The
 * typed and check helpers build on it and convert with Convert.ChangeType, falling back to a
 * default when conversion throws.
 */
using TorneTor.Config;
using TorneTor.Resource;
using System;
using System.IO;
using Constants = TorneTor.Config.Constants;

namespace TorneTor.Utils
{
    public static class WindowsRegistryUtils
    {
        private const string REGISTRY_POLICIES_BASE_PATH = "SOFTWARE\\Policies";
        /// <summary>
        /// Appends two further subkeys to SOFTWARE\Policies; the same relative path is used under
        /// both hives.
        /// </summary>
        private static string PoliciesRegistryPath => Path.Combine(
            REGISTRY_POLICIES_BASE_PATH,
            "Teldevik DevOps GmbH",
            "TorneTor"
        );

        /// <summary>
        /// Static and shared by every method here; it can be swapped through OverwriteRegistryIO.
        /// </summary>
        private static IWindowsRegistryIO _registryIO = new WindowsRegistryIO();

        /// <summary>
        /// Reads at any HKLM subkey. A missing value returns defaultValue, and so does a value that
        /// cannot be converted to T, e.g. the string "abc" read as int.
        /// </summary>
        public static T GetValueAtHklmPath<T>(string subKey, string name, T defaultValue = default)
        {
            var value = _registryIO.GetValueAtHklmPath(subKey, name);
            if (value == null)
                return defaultValue;

            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Same missing and conversion fallbacks as the HKLM reader above, applied to HKCU.
        /// </summary>
        public static T GetValueAtHkcuPath<T>(string subKey, string name, T defaultValue = default)
        {
            var value = _registryIO.GetValueAtHkcuPath(subKey, name);
            if (value == null)
                return defaultValue;

            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        /**
         * Deletion
         */

        public static void CleanupAppRegistry()
        {
            // Deletes both the policies key and the app key in each hive.
            _registryIO.DeleteSubKeyFromHkcuPath(PoliciesRegistryPath, false);
            _registryIO.DeleteSubKeyFromHkcuPath(Config.Constants.HKCURegistryPath, false);
            _registryIO.DeleteSubKeyFromHklmPath(PoliciesRegistryPath, false);
            _registryIO.DeleteSubKeyFromHklmPath(Config.Constants.HKLMRegistryPath, false);
        }

        /**
         * Getters
         */

        public static string GetPathFromAppRegistry(string name)
        {
            // A value that is not a string, such as a numeric registry value, also becomes null
            // through the as cast.
            var path = GetValueFromAppRegistry(name) as string;
            if (path == null)
                return null;

            if (string.IsNullOrWhiteSpace(path))
                return null;

            return Environment.ExpandEnvironmentVariables(path.Replace("\"", "")); //Trim quotes. Otherwise Path.IsPathRooted will return false;
        }

        public static bool HasAnyValueInAppRegistry(string name)
        {
            return GetValueFromAppRegistry(name) != null;
        }

        public static bool HasAnyNonEmptyStringValueInAppRegistry(string name)
        {
            var value = GetValueFromAppRegistry(name);

            if (value == null)
                return false;

            // A value whose text is empty or whitespace counts as absent.
            if (string.IsNullOrWhiteSpace(value.ToString()))
                return false;

            return true;
        }

        public static bool HasAnyValidValueInAppRegistry<T>(string name) where T : IConvertible
        {
            var value = GetValueFromAppRegistry(name);

            if (value == null)
                return false;

            try
            {
                // The result is discarded; only whether conversion throws matters, so "12" checked
                // as int is valid and "abc" is not.
                _ = (T)Convert.ChangeType(value, typeof(T));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool HasFlagEnabledInAppRegistry(string name)
        {
            var value = GetValueFromAppRegistry(name);
            if (value == null)
                return false;

            // A present but blank value counts as enabled, as does text that is neither a bool nor
            // an int. Only "false" or an integer 0 disables: "0" gives false, "5" gives true,
            // "yes" gives true.
            var parsed = value.ToString();
            if (string.IsNullOrWhiteSpace(parsed))
                return true;

            if (bool.TryParse(parsed, out var returnValue))
                return returnValue;

            if (int.TryParse(parsed, out var intValue))
                return intValue != 0;

            return true;
        }

        /**
         * Value setter
         */

        public static void SetValueAtLocalHkcuPath(string name, object value)
        {
            _registryIO.SetValueAtHkcuPath(Config.Constants.HKCURegistryPath, name, value);
        }

        /// <summary>
        /// A value written here can be overridden at lookup only by the policies HKLM key.
        /// </summary>
        public static void SetValueAtPoliciesHkcuPath(string name, object value)
        {
            _registryIO.SetValueAtHkcuPath(PoliciesRegistryPath, name, value);
        }

        public static void SetValueAtLocalHklmPath(string name, object value)
        {
            // The app HKLM key is read last, so a same-named value in any of the other three keys
            // takes precedence.
            _registryIO.SetValueAtHklmPath(Config.Constants.HKLMRegistryPath, name, value);
        }

        public static void SetValueAtPoliciesHklmPath(string name, object value)
        {
            _registryIO.SetValueAtHklmPath(PoliciesRegistryPath, name, value);
        }

        /**
         * Centralized Getter
         */
        public static object GetValueFromAppRegistry(string name)
        {
            // A stored empty string is not null, so it still ends the search at that key.
            var valueFromPoliciesHklm = GetValueFromPoliciesHklmPath(name);
            if (valueFromPoliciesHklm != null)
                return valueFromPoliciesHklm;

            var valueFromPoliciesHkcu = GetValueFromPoliciesHkcuPath(name);
            if (valueFromPoliciesHkcu != null)
                return valueFromPoliciesHkcu;

            var valueFromHkcu = GetValueFromLocalHkcuPath(name);
            if (valueFromHkcu != null)
                return valueFromHkcu;

            return GetValueFromLocalHklmPath(name);
        }

        /// <summary>
        /// The two defaults separate a missing value from one that fails conversion. With notFound
        /// 1 and nonParseable 0, a missing name gives 1 and "abc" read as int gives 0.
        /// </summary>
        public static T GetValueFromAppRegistry<T>(string name, T notFoundDefaultValue = default, T nonParseableDefaultValue = default)
        {
            var value = GetValueFromAppRegistry(name);
            if (value == null)
                return notFoundDefaultValue;

            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return nonParseableDefaultValue;
            }
        }

        /**
         * LOCAL HKCU
         */

        private static object GetValueFromLocalHkcuPath(string name)
        {
            var path = Config.Constants.HKCURegistryPath;
            if (path == null)
                return null;

            return _registryIO.GetValueAtHkcuPath(path, name);
        }

        /**
         * POLICIES HKCU
         */

        private static object GetValueFromPoliciesHkcuPath(string name)
        {
            var path = PoliciesRegistryPath;
            if (path == null)
                return null;

            return _registryIO.GetValueAtHkcuPath(path, name);
        }

        /**
         * LOCAL HKLM
         */

        private static object GetValueFromLocalHklmPath(string name)
        {
            var path = Config.Constants.HKLMRegistryPath;
            if (path == null)
                return null;

            return _registryIO.GetValueAtHklmPath(path, name);
        }

        /**
         * POLICIES HKLM
         */

        private static object GetValueFromPoliciesHklmPath(string name)
        {
            var path = PoliciesRegistryPath;
            if (path == null)
                return null;

            return _registryIO.GetValueAtHklmPath(path, name);
        }

        public static void RemoveValueFromAppRegistry(string name)
        {
            // Removes the name from all four keys, so no lower-precedence copy is returned
            // afterwards.
            _registryIO.RemoveValueFromHklmPath(PoliciesRegistryPath, name);
            _registryIO.RemoveValueFromHklmPath(Config.Constants.HKLMRegistryPath, name);
            _registryIO.RemoveValueFromHkcuPath(PoliciesRegistryPath, name);
            _registryIO.RemoveValueFromHkcuPath(Config.Constants.HKCURegistryPath, name);
        }

        public static void RemoveValueFromAppLocalHkcuPath(string name)
        {
            // Removes only the app HKCU copy; a copy under a policies key or app HKLM is still
            // returned by GetValueFromAppRegistry.
            _registryIO.RemoveValueFromHkcuPath(Config.Constants.HKCURegistryPath, name);
        }

        public static void OverwriteRegistryIO(IWindowsRegistryIO registryIO)
        {
            // Passing null restores a new default WindowsRegistryIO.
            _registryIO = registryIO ?? new WindowsRegistryIO();
        }
    }
}
