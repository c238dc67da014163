/*
 * Keeps a test's registry as two in-memory hives, each a dictionary from a normalized key path to
 * that key's value dictionary, with paths and value names compared ignoring case. Every public
 * member takes one shared lock and hands its hive to a private helper. Paths are normalized before
 * each lookup, so "Software/App\" and "software\app" reach the same key. A parent key needs no
 * entry of its own: it counts as existing when any path below it has one, and its sub-key names
 * are derived from those stored paths.
 */
using TorneTor.Resource;

namespace TorneTor.Tests.Support;

/// <summary>
/// The Windows registry of a test: HKLM and HKCU keys with their values in memory. Key paths are
/// compared ignoring case and the kind of separator, as the registry does.
/// </summary>
public sealed class InMemoryRegistryIO : IWindowsRegistryIO
{
    /// <summary>
    /// Each entry is one full key path; creating "A\B" adds no separate entry for "A".
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object>> _hklm = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, object>> _hkcu = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public void SetValueAtHklmPath(string subKey, string name, object value) => SetValue(_hklm, subKey, name, value);

    public void SetValueAtHkcuPath(string subKey, string name, object value) => SetValue(_hkcu, subKey, name, value);

    public object GetValueAtHklmPath(string subKey, string name) => GetValue(_hklm, subKey, name);

    public object GetValueAtHkcuPath(string subKey, string name) => GetValue(_hkcu, subKey, name);

    public void RemoveValueFromHklmPath(string subKey, string name) => RemoveValue(_hklm, subKey, name);

    public void RemoveValueFromHkcuPath(string subKey, string name) => RemoveValue(_hkcu, subKey, name);

    public void CreateSubKeyInHkcuPath(string subKey)
    {
        lock (_lock)
        {
            // Creating with no value still adds an empty entry, so HkcuKeyExists answers true
            // before anything is written.
            Key(_hkcu, subKey, true);
        }
    }

    public string[] GetHklmSubKeyNames(string key) => GetSubKeyNames(_hklm, key);

    public string[] GetHkcuSubKeyNames(string key) => GetSubKeyNames(_hkcu, key);

    public bool HkcuKeyExists(string subKey) => KeyExists(_hkcu, subKey);

    public bool HklmKeyExists(string subKey) => KeyExists(_hklm, subKey);

    public void DeleteSubKeyFromHkcuPath(string subKey, bool includeChildren = false) => DeleteSubKey(_hkcu, subKey, includeChildren);

    public void DeleteSubKeyFromHklmPath(string subKey, bool includeChildren = false) => DeleteSubKey(_hklm, subKey, includeChildren);

    /// <summary>
    /// Removes the value from every key of both hives, e.g. to take back what an administrator set.
    /// </summary>
    public void RemoveValueEverywhere(string name)
    {
        lock (_lock)
        {
            // Removal changes only each key's value dictionary, so the hives being enumerated are
            // not modified.
            foreach (var values in _hklm.Values.Concat(_hkcu.Values))
            {
                values.Remove(name);
            }
        }
    }

    private static string Normalize(string key)
    {
        // Example: "/Software/App\" becomes "Software\App"; only leading and trailing separators
        // are trimmed, doubled inner ones stay.
        return key.Replace('/', '\\').Trim('\\');
    }

    private static Dictionary<string, object> Key(Dictionary<string, Dictionary<string, object>> hive, string subKey, bool create)
    {
        string key = Normalize(subKey);
        // With create false and no entry, values stays null, so every non-creating caller must
        // handle null.
        if (!hive.TryGetValue(key, out var values) && create)
        {
            values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            hive[key] = values;
        }
        return values;
    }

    private void SetValue(Dictionary<string, Dictionary<string, object>> hive, string subKey, string name, object value)
    {
        lock (_lock)
        {
            Key(hive, subKey, true)[name] = value;
        }
    }

    private object GetValue(Dictionary<string, Dictionary<string, object>> hive, string subKey, string name)
    {
        lock (_lock)
        {
            var values = Key(hive, subKey, false);
            // A missing key and a missing value both give null.
            return values != null && values.TryGetValue(name, out var value) ? value : null;
        }
    }

    private void RemoveValue(Dictionary<string, Dictionary<string, object>> hive, string subKey, string name)
    {
        lock (_lock)
        {
            // Removing from a missing key does nothing.
            Key(hive, subKey, false)?.Remove(name);
        }
    }

    private string[] GetSubKeyNames(Dictionary<string, Dictionary<string, object>> hive, string key)
    {
        lock (_lock)
        {
            // An absent key gives null, not an empty array.
            if (!Exists(hive, key))
            {
                return null;
            }
            string prefix = Normalize(key) + "\\";
            // Example: stored "A\B\C" and "A\D" under key "A" give prefix "A\" and names "B" and
            // "D"; deeper paths add only their first segment, deduplicated ignoring case.
            return hive.Keys
                .Where(o => o.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Substring(prefix.Length).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    private bool KeyExists(Dictionary<string, Dictionary<string, object>> hive, string subKey)
    {
        lock (_lock)
        {
            return Exists(hive, subKey);
        }
    }

    /// <summary>
    /// A key exists once it or a key below it was created.
    /// </summary>
    private static bool Exists(Dictionary<string, Dictionary<string, object>> hive, string subKey)
    {
        string key = Normalize(subKey);
        // The trailing backslash keeps "A\Bc" from making key "A\B" exist.
        return hive.ContainsKey(key) || hive.Keys.Any(o => o.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase));
    }

    private void DeleteSubKey(Dictionary<string, Dictionary<string, object>> hive, string subKey, bool includeChildren)
    {
        lock (_lock)
        {
            string key = Normalize(subKey);
            string prefix = key + "\\";
            bool hasChildren = hive.Keys.Any(o => o.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // As the registry: a key with sub keys is deleted only as a tree.
            if (hasChildren && !includeChildren)
            {
                // A key with descendants is left as it is, with no error, when includeChildren is
                // false.
                return;
            }
            // ToList takes a copy of the matching keys before they are removed from the hive being
            // enumerated.
            foreach (string child in hive.Keys.Where(o => o.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                hive.Remove(child);
            }
            // Removing a key that never had its own entry does nothing.
            hive.Remove(key);
        }
    }
}
