/*
 * Contract for the hotkey list: loaded from the available configurations, then asked for the
 * settings to save, the entry holding a given bind, or all bindings keyed by Guid.
 */
using TorneTor.Resource.Settings;
using TorneTor.Service;
using TorneTor.Tray.Controls.Model;
using System;
using System.Collections.Generic;

namespace TorneTor.Tray.Controls
{
    public interface IKeyConfigurationListViewModel
    {
        void Load(HotKeyConfiguration[] availableConfigurations);

        KeyBindSetting[] GetKeyBindSettings();

        /// <summary>
        /// KeyConfigurationEntry treats a null result here as the bind being free.
        /// </summary>
        KeyConfigurationEntry GetEntryForKeyBind(KeyBind keyBind);

        Dictionary<Guid, KeyBind> GetKeyBindings();
    }
}
