/*
 * Wraps reads and writes of values and subkeys under HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER with
 * the Microsoft.Win32 registry API. Each method opens the key it needs and disposes it before
 * returning, so no handle is kept between calls. Missing keys are tolerated: getters return null,
 * setters create the subkey, and removals quietly do nothing.
 */
using Microsoft.Win32;

namespace TorneTor.Resource
{
  internal class WindowsRegistryIO : IWindowsRegistryIO
  {
    private static readonly log4net.ILog _logger =
      log4net.LogManager.GetLogger(typeof(WindowsRegistryIO));

    public void SetValueAtHklmPath(string subKey, string name, object value)
    {
      // CreateSubKey opens the key for writing and creates it, including missing intermediate
      // keys, when absent.
      using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey);
      if (key == null) return;

      key.SetValue(name, value);
    }

    public void SetValueAtHkcuPath(string subKey, string name, object value)
    {
      using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
      if (key == null) return;

      key.SetValue(name, value);
    }

    public object GetValueAtHklmPath(string subKey, string name)
    {
      using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
      // Null comes back both when the key is missing and when the value is absent.
      return key?.GetValue(name);
    }

    public object GetValueAtHkcuPath(string subKey, string name)
    {
      using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);
      return key?.GetValue(name);
    }

    public void RemoveValueFromHkcuPath(string subKey, string name)
    {
      // Opened writable, since DeleteValue needs write access; with throwOnMissingValue false an
      // absent value is not an error.
      using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true);
      if (key == null) return;

      key.DeleteValue(name, false);
    }

    public void RemoveValueFromHklmPath(string subKey, string name)
    {
      using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, true);
      if (key == null) return;

      key.DeleteValue(name, false);
    }

    public void CreateSubKeyInHkcuPath(string subKey)
    {
      // Creates the key if needed and releases the handle at once.
      using var baseKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
    }

    public string[] GetHklmSubKeyNames(string key)
    {
      using var baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
      // Null, not an empty array, when the key does not exist.
      return baseKey?.GetSubKeyNames();
    }

    public string[] GetHkcuSubKeyNames(string key)
    {
      using var baseKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
      return baseKey?.GetSubKeyNames();
    }

    public bool HkcuKeyExists(string subKey)
    {
      using var baseKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);
      return baseKey != null;
    }

    public bool HklmKeyExists(string subKey)
    {
      using var baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
      return baseKey != null;
    }

    public void DeleteSubKeyFromHkcuPath(string subKey, bool includeChildren = false)
    {
      try
      {
        // DeleteSubKey throws when the key still has subkeys; that and any other failure, such as
        // missing permissions, is only logged at debug level, so callers get no signal.
        if (includeChildren)
        {
          Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
        }
        else
        {
          Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(subKey, false);
        }
      }
      catch (Exception e)
      {
        _logger.Debug($"Failed to delete key '{subKey}' (Recurse: {includeChildren})",e);
      }
    }

    public void DeleteSubKeyFromHklmPath(string subKey, bool includeChildren = false)
    {
      try
      {
        if (includeChildren)
        {
          Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(subKey, false);
        }
        else
        {
          Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(subKey, false);
        }
      }
      catch (Exception e)
      {
        _logger.Debug($"Failed to delete key '{subKey}' (Recurse: {includeChildren})",e);
      }
    }
  }
}
