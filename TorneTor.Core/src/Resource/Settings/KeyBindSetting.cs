/*
 * Holds one key binding for an action ID and converts lists of them to and from a single settings
 * string of the form id=binding;id=binding.
 */
using TorneTor.Service;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Resource.Settings;

#nullable enable
public class KeyBindSetting
{
    public Guid ActionId { get; }
    public KeyBind KeyBind { get; }

    public KeyBindSetting(Guid actionId, KeyBind keyBind)
    {
        ActionId = actionId;
        KeyBind = keyBind;
    }

    private string ToSettingsString()
    {
        // The N format writes the GUID as 32 hex digits without hyphens or braces.
        return $"{ActionId:N}={KeyBind.ToSettingsString()}";
    }

    public static KeyBindSetting[] ParseSettingsString(string? settingsString)
    {
        if (string.IsNullOrWhiteSpace(settingsString))
        {
            return Array.Empty<KeyBindSetting>();
        }

        var settings = new List<KeyBindSetting>();
        // Pieces are trimmed and empty ones dropped, so input like ";; ;" yields no entries and
        // returns the empty array below.
        var entries = settingsString.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (entries.Length == 0)
        {
            return Array.Empty<KeyBindSetting>();
        }

        foreach (string entry in entries)
        {
            string[] entryParts = entry.Split('=', StringSplitOptions.None);

            // An entry is kept only if it splits into exactly two parts and the left part parses
            // as a GUID, so a binding string containing '=' is skipped; duplicate action IDs are
            // all kept, in input order.
            if (entryParts.Length == 2 && Guid.TryParse(entryParts[0], out Guid actionId))
            {
                // Only ArgumentException from the binding parser is swallowed; any other exception
                // leaves ParseSettingsString.
                try
                {
                    var keyBind = KeyBind.FromSettingsString(entryParts[1]);

                    settings.Add(new KeyBindSetting(actionId, keyBind));
                }
                catch (ArgumentException)
                {
                    // ignore illegal entries
                }
            }
        }

        return settings.ToArray();
    }

    public static string GetSettingsString(KeyBindSetting[]? settings)
    {
        if (settings == null)
        {
            return string.Empty;
        }

        // A null array gives an empty string and null elements are skipped; the ';' join matches
        // the split in ParseSettingsString.
        return string.Join(";", settings.Where(o => o != null).Select(o => o.ToSettingsString()));
    }
}
#nullable restore
