/*
 * Three notification levels whose explicit values rank INFO 0 below ERROR 2.
 */
namespace TorneTor.Notification
{
	public enum NotificationSeverity
	{
		INFO = 0,
		WARNING = 1,
		ERROR = 2
	}
}
