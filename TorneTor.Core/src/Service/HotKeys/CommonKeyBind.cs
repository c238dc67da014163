using TorneTor.Localization.Features.UI.KeyConfiguration;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys
{
    /// <summary>
    /// Record containing all keybind relevant information.
    /// Used for displaying which keys are already in use
    /// and their effect during keybind setup.
    /// </summary>
    /// <param name="KeyBinding">
    /// The combination of key and modifier to display during setup.
    /// </param>
    /// <param name="Description">The description displayed during setup. Should be a localized string.</param>
    /// <param name="WarningLevel">
    /// The warning level of this specific key bind.
    /// See <see cref="KeyBindWarningLevel"/>.
    /// </param>
    public readonly record struct CommonKeyBind(KeyBind KeyBinding, string Description, KeyBindWarningLevel WarningLevel)
    {
        /// <summary>
        /// A default Key marks the value GetCommonKeyBind returns when nothing matches. Callers
        /// test IsValid instead of null.
        /// </summary>
        public bool IsValid => KeyBinding.Key != default;
    }
}
