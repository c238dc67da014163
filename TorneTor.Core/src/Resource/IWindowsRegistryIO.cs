/*
 * Wraps Windows registry access under the HKLM and HKCU hives, with paired get, set, remove,
 * subkey listing, existence and delete calls. Values are untyped objects, and subkey creation is
 * declared only for HKCU.
 */
namespace TorneTor.Resource;

public interface IWindowsRegistryIO
{
    void SetValueAtHklmPath(string subKey, string name, object value);

    void SetValueAtHkcuPath(string subKey, string name, object value);

    object GetValueAtHklmPath(string subKey, string name);

    object GetValueAtHkcuPath(string subKey, string name);

    void RemoveValueFromHklmPath(string subKey, string name);

    void RemoveValueFromHkcuPath(string subKey, string name);

    void CreateSubKeyInHkcuPath(string subKey);

    string[] GetHklmSubKeyNames(string key);

    string[] GetHkcuSubKeyNames(string key);

    bool HkcuKeyExists(string subKey);

    bool HklmKeyExists(string subKey);
    
    /// <summary>
    /// includeChildren defaults to false in both delete calls.
    /// </summary>
    void DeleteSubKeyFromHkcuPath(string subKey, bool includeChildren = false);
    void DeleteSubKeyFromHklmPath(string subKey, bool includeChildren = false);
}
