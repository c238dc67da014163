/*
 * Answers the cloud-filter acknowledge-rename callback with a completion status that either lets a
 * placeholder rename or move stand or refuses it. ShouldInvokeEndpoint refuses with an aborted
 * status while the activity service reports an active operation. InvokeEndpointAsync resolves the
 * source and target paths and skips ignored targets. It then classifies the change as delete,
 * move, rename or copy, has the placeholder operation resource test it and tell the user, and maps
 * the test result to an OpResult. GetParamInstanceWithStatus puts the chosen status into the
 * ACKRENAME parameters.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Resource.FolderOperation;
using TorneTor.Service.Activity;
using TorneTor.Utils;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;
using static Vanara.PInvoke.NTStatus;

namespace TorneTor.CloudFilterAPI.Callback.Endpoints;

// ReSharper disable PossibleInterfaceMemberAmbiguity
internal class RenamePlaceholdersEndpoint : CloudFilterResultCallbackEndpoint<CF_OPERATION_PARAMETERS.ACKRENAME>
// ReSharper restore PossibleInterfaceMemberAmbiguity
{
	/// <summary>
	/// Tests the classified operation and notifies the user of its outcome; InvokeEndpointAsync
	/// uses it for both steps.
	/// </summary>
	private readonly IPlaceholderOperationResource _placeholderOperation;
	private readonly IActivityService _activityService;

	/// <summary>
	/// Ties this endpoint to CF_OPERATION_TYPE_ACK_RENAME through the base constructor.
	/// </summary>
	public RenamePlaceholdersEndpoint(IPlaceholderOperationResource placeholderOperation, IActivityService activityService)
		: base(CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_RENAME)
	{
		_placeholderOperation = placeholderOperation;
		_activityService = activityService;
	}

	protected override bool ShouldInvokeEndpoint(out OpResult preCheckOpResult)
	{
		if ( _activityService.HasActiveOperation )
		{
			Logger.Warn( $"Client is still running a blocking operation ({_activityService.ActivityStatus}). Cannot rename placeholder right now on \"{Obfuscator.Path( FullPath )}\"" );
			// ShowToast is invoked through ?. so nothing is shown when no handler is set, while
			// the warning log and the error result still happen.
			Notifications.ShowToast?.Invoke( ToastSettings.Warn( Messages.OperationNotAllowedDuringInitialSync, "initial_sync_warning" ) );

			preCheckOpResult = ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_REQUEST_ABORTED,
				"Client is running a blocking operation. Please wait. \"" + Obfuscator.Path( FullPath ) + "\""
			);
			return false;
		}

		preCheckOpResult = OpResult.NoResult;
		return true;
	}

	protected override async Task<OpResult> InvokeEndpointAsync(CancellationToken cToken)
	{
		// Both paths are expanded to full paths before the name and path comparisons below, so
		// those comparisons work on normalized strings.
		var fullCallbackPath = CleanSourcePath();
		var targetPath = CleanTargetPath();
		// Ignored target names are acknowledged without any test, unless IsLostAndFoundPath
		// matches the source or the target, in which case the normal test still runs.
		if ( FileNameUtils.IsIgnored( targetPath ) &&
			 !DataPathUtils.IsLostAndFoundPath( fullCallbackPath ) && !DataPathUtils.IsLostAndFoundPath( targetPath ) )
		{
			return OkOpResult();
		}

		Logger.Debug(
			$"OnRenamePlaceholder by \"{ProcessInfo.ImagePath}\"(\"{ProcessInfo.CommandLine}\") ProcID: {ProcessInfo.ProcessId} Path: \"{Obfuscator.Path( fullCallbackPath )}\" -> \"{Obfuscator.Path( targetPath )}\" Flags: {Context.CallbackParams.Rename.Flags}" );

		var isMoveToTrash = IsMoveToTrash( targetPath );
		// A changed file name counts as a rename even if the parent folder changed too, e.g.
		// "a\x.txt" -> "b\y.txt" is tested as PopRename, not PopMove.
		var isRename = Path.GetFileName( targetPath ) != Path.GetFileName( fullCallbackPath ) && !isMoveToTrash;
		// Same name, different path means a move; same name and same path falls through to PopCopy
		// below.
		var isMove = !isRename && targetPath != fullCallbackPath;
		// Delete wins over the other cases. For example, "C:\Sync\x.txt" ->
		// "C:\$Recycle.Bin\x.txt" keeps its name, so isRename is false and isMove is true, yet
		// PopDelete is chosen because isMoveToTrash is checked first.
		var operationToPerform =
			isMoveToTrash ? PlaceholderOperation.PopDelete :
			isMove ? PlaceholderOperation.PopMove :
			isRename ? PlaceholderOperation.PopRename :
			PlaceholderOperation.PopCopy;

		// The test result decides the status handed back to the platform; only PorOk lets the
		// rename stand.
		var testResult = await _placeholderOperation.TestOperationAsync (
			new PlaceholderOperationTestArgs (
				operationToPerform,
				fullCallbackPath,
				targetPath,
				ProcessInfo.ImagePath
			),
			cToken
		);

		// Called for every test result, including PorOk, before the result is mapped to a status.
		_placeholderOperation.NotifyUserOfOperationResult(operationToPerform, testResult, fullCallbackPath);
		// PorFailInsufficientRights is the only result mapped to ACCESS_DENIED; the other named
		// failures give NOT_SUPPORTED, and any unlisted value falls through to INVALID_REQUEST.
		return testResult switch
		{
			PlaceholderOperationTestResult.PorOk => OkOpResult(),
			PlaceholderOperationTestResult.PorFailTenant => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"Cannot move/rename tenants"
			),
			PlaceholderOperationTestResult.PorFailMoveToRoot => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"Cannot move files or folders to the sync dir"
			),
			PlaceholderOperationTestResult.PorFailUnowned => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"User not allowed to move placeholder."
			),
			PlaceholderOperationTestResult.PorFailMoveCollection => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"Cannot move collections"
			),
			PlaceholderOperationTestResult.PorFailArchived => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"User not allowed to modify archived placeholders."
			),
			PlaceholderOperationTestResult.PorFailLocked => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"User not allowed to rename placeholder due to lock."
			),
			PlaceholderOperationTestResult.PorFailTopLevelFolder => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"User not allowed to rename folder on collection level."
			),
			PlaceholderOperationTestResult.PorFailPinning => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"User not allowed to move folders that are being pinned."
			),
			PlaceholderOperationTestResult.PorFailInsufficientRights => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_ACCESS_DENIED,
				"User does not have sufficient permissions to perform the operation."
			),
			PlaceholderOperationTestResult.PorFailMoveToErrorHierarchy => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED,
				"Cannot move into a folder with an error status in its hierarchy."
			),
			_ => ErrorOpResult (
				CFNTStatus.STATUS_CLOUD_FILE_INVALID_REQUEST,
				"Placeholder rename failed"
			)
		};
	}

	/// <summary>
	/// Ordinal, case-sensitive substring match that needs a backslash on both sides of
	/// $Recycle.Bin.
	/// </summary>
	private bool IsMoveToTrash(string path) => path.Contains("\\$Recycle.Bin\\");

	/// <summary>
	/// With the source in scope, the endpoint's FullPath is used as is; otherwise the callback's
	/// NormalizedPath is expanded with Path.GetFullPath.
	/// </summary>
	private string CleanSourcePath()
	{
		if ( Context.CallbackParams.Rename.Flags.HasFlag( CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE ) )
		{
			return FullPath;
		}

		return Path.GetFullPath( Context.CallbackInfo.NormalizedPath );
	}

	/// <summary>
	/// An in-scope target first passes through EnsureIsAbsolutePath. An out-of-scope target goes
	/// straight to Path.GetFullPath, which resolves a relative path against the process's current
	/// directory.
	/// </summary>
	private string CleanTargetPath()
	{
		if ( Context.CallbackParams.Rename.Flags.HasFlag( CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE ) )
		{
			return Path.GetFullPath( DataPathUtils.EnsureIsAbsolutePath( Context.CallbackParams.Rename.TargetPath ) );
		}

		return Path.GetFullPath( Context.CallbackParams.Rename.TargetPath );
	}

	/// <summary>
	/// Only CompletionStatus is set; all other ACKRENAME fields keep their default values.
	/// </summary>
	protected override CF_OPERATION_PARAMETERS.ACKRENAME? GetParamInstanceWithStatus(NTStatus completionStatus)
	{
		return new CF_OPERATION_PARAMETERS.ACKRENAME { CompletionStatus = completionStatus };
	}
}
