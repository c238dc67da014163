/*
 * Declares an empty class with no members, data or behavior.
 */
namespace TorneTor.Tray.Messaging;

public class RefreshSettingsWindow
{
}
