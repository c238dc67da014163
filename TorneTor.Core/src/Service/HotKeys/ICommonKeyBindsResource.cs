/*
 * Looks up common key binds by warning level, or the common key bind matching a given key bind.
 */
namespace TorneTor.Service.HotKeys;

public enum KeyBindWarningLevel
{
    CRITICAL,
    HIGH,
    MEDIUM
}

public interface ICommonKeyBindsResource
{
    CommonKeyBind[] GetKeyBindsByLevel(KeyBindWarningLevel warningLevel);

    CommonKeyBind GetCommonKeyBind(KeyBind keyBind);
}
