/*
 * Command-line switch strings for clean update, update notifications with or without reboot,
 * autostart and crash recovery.
 */
namespace TorneTor.Utils;

public static class CommandLineOptions
{
    public const string CLEAN_UPDATE = "/cleanUpdate";

    public const string NOTIFY_UPDATED = "/notifyUpdated";

    public const string NOTIFY_UPDATED_WITH_REBOOT = "/notifyUpdatedWithReboot";

    public const string AUTO_START = "/autostart";

    /// <summary>
    /// Indicates a start after a crash.
    /// </summary>
    public const string CRASH_RECOVERY = "/crashRecovery";
}
