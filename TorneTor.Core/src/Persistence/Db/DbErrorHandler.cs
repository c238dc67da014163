/*
 * Recognises database-level failures and, once the user agrees in a question window, deletes the
 * database file and reports the outcome through notification dialogs.
 */
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Db.Update;
using TorneTor.Resources;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Persistence.Db;

public class DbErrorHandler : IDbErrorHandler
{
	private readonly ILog _logger = LogManager.GetLogger(typeof(DbErrorHandler));

	public static bool IsDbError(Exception e)
	{
		return IsError<UnsupportedDatabaseVersionException>(e) || IsError<InvalidDbVersionException>(e) || IsError<CorruptedDatabaseException>(e);
	}

	/// <summary>
	/// Also matches when T is the inner exception of a TypeInitializationException, which the
	/// runtime throws when a static initializer fails.
	/// </summary>
	public static bool IsError<T>(Exception e)
	{
		return e is T or TypeInitializationException { InnerException: T };
	}

	public void HandleDbError()
	{
		if (!IsAppDataDeletionConfirmed())
		{
			return;
		}

		try
		{
			var dbPath = DataPathUtils.DatabasePath;
			// A missing file is reported as a failed deletion, and any exception from the delete
			// is caught and reported the same way, so it never reaches the caller.
			if (File.Exists(dbPath))
			{
				File.Delete(dbPath);
				ShowRestartNotification();
			}
			else
			{
				_logger.Warn($"Failed to delete existing database. Database does not exist @ '{dbPath.Path()}'.");
				ShowDeletionFailedNotification();
			}
		}
		catch (Exception e)
		{
			_logger.Warn("Failed to delete existing database", e);
			ShowDeletionFailedNotification();
		}
	}

	private static void ShowDeletionFailedNotification()
	{
		Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.ERROR, Messages.Error,
			Messages.DbDeletionFailedMessage);
	}
	
	private static void ShowRestartNotification()
	{
		Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.INFO, Messages.DbDeleted,
			Messages.DbDeletionSucceededMessage);
	}

	private static bool IsAppDataDeletionConfirmed()
	{
		var result = Notifications.ShowQuestionWindow?.Invoke(Messages.DbErrorTitle, Messages.DbErrorMessage,
			GetErrorText(), true, Messages.DbErrorUnderstand);
		// A null delegate or a null result counts as not confirmed, so no file is deleted.
		return result?.UserConfirmed == true;

	}

	private static string GetErrorText()
	{
		var text = string.Format(Messages.DbErrorDescription, Assets.ApplicationName);
		// The support hint goes on its own line and is added only when an address is configured.
		if (!string.IsNullOrEmpty(Assets.SupportMailAddress))
		{
			text += "\n" + string.Format(Messages.DbErrorSupportHint, Assets.SupportMailAddress);
		}

		return text;
	}
}
