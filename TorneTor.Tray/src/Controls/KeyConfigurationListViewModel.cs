/*
 * Holds one resolved KeyConfigurationEntry per hotkey configuration, sorted by name, and answers
 * lookups and exports over that array. Load must run before the other methods, because they all
 * read the array that Load fills.
 */
using System.Collections.Generic;
using System.Linq;

using TorneTor.Resource.Settings;
using TorneTor.Service;
using TorneTor.Tray.Controls.Model;
using TorneTor.Utils;

using CommunityToolkit.Mvvm.ComponentModel;

using Ninject.Syntax;

namespace TorneTor.Tray.Controls
{
	public sealed partial class KeyConfigurationListViewModel : ObservableObject, IKeyConfigurationListViewModel
	{
		private readonly IResolutionRoot _resolutionRoot;
		[ObservableProperty]
		private KeyConfigurationEntry[] _keyConfigurations;

		public KeyConfigurationListViewModel(IResolutionRoot resolutionRoot)
		{
			_resolutionRoot = resolutionRoot;
		}

		public void Load(HotKeyConfiguration[] availableConfigurations)
		{
			KeyConfigurations = availableConfigurations.Select(action =>
			{
				// Each entry is resolved through Ninject and loaded with this list as its owner.
				KeyConfigurationEntry entry = ResolverUtils.SafeGet<KeyConfigurationEntry>(_resolutionRoot);
				entry.Load(this, action);
				return entry;
			}).OrderBy(o => o.Name).ToArray();
		}

		public KeyConfigurationEntry GetEntryForKeyBind(KeyBind keyBind)
		{
			// KeyBind.None counts as unbound, so it never matches an entry.
			if (keyBind == KeyBind.None)
			{
				return null;
			}
			return KeyConfigurations.FirstOrDefault(o => o.KeyBind == keyBind);
		}

		public KeyBindSetting[] GetKeyBindSettings()
		{
			return KeyConfigurations.Select(o => o.ToKeyBindSetting()).ToArray();
		}

		public Dictionary<System.Guid, KeyBind> GetKeyBindings()
		{
			// ToDictionary throws if two entries share an ActionId.
			return KeyConfigurations.ToDictionary(o => o.ActionId, o => o.KeyBind);
		}
	}
}
