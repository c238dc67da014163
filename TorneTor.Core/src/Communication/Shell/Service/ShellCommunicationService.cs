/*
 * Each gRPC call from the shell is unpacked, handed to one engine resource together with the
 * call's cancellation token, and the resource's answer is wrapped into the reply message. The
 * service keeps no state of its own beyond the two injected resources, so calls can run side by
 * side as far as those resources allow.
 */
using Grpc.Core;
using TorneTor.Resource;
using TorneTor.Resource.FolderOperation;
using TorneTor.Resource.Shell.ContextMenu;
using log4net;
using Ninject;

namespace TorneTor.Communication.Shell.Service;

/// <summary>
/// Answers the shell's calls with the engine's own resources: context-menu actions and their state
/// go to the context menu resource, placeholder operation tests to the placeholder operation resource.
/// </summary>
public class ShellCommunicationService : ShellCommunication.ShellCommunicationBase, IShellCommunicationService
{
	private static readonly ILog _logger = LogManager.GetLogger(typeof(ShellCommunicationService));

	private readonly IContextMenuResource _contextMenuResource;
	private readonly IPlaceholderOperationResource _placeholderOperationResource;

	/// <summary>
	/// Ninject builds the instance through this constructor; the shell server then serves that same
	/// instance as the gRPC service.
	/// </summary>
	[Inject]
	public ShellCommunicationService(
		IContextMenuResource contextMenuResource,
		IPlaceholderOperationResource placeholderOperationResource)
	{
		_contextMenuResource = contextMenuResource;
		_placeholderOperationResource = placeholderOperationResource;
	}

	public override async Task<Empty> PerformContextMenuAction(RequestContextMenuAction actionRequest, ServerCallContext context)
	{
		ContextMenuAction action = actionRequest.Action;
		// Only the number of paths is logged, not the paths themselves.
		_logger.Info($"Shell requests context menu action {action.Type} for {action.Paths.Count} path(s)");

		// The call's token is cancelled when the client gives up or its deadline passes, which
		// stops the action in the resource.
		await _contextMenuResource.PerformActionAsync(action.Type, action.Paths, context.CancellationToken);
		// The empty reply goes out only after the action has finished, so a client waiting on this
		// call returns once the action has been handled.
		return new Empty();
	}

	public override async Task<ResponseContextMenuActionState> GetContextMenuActionState(RequestContextMenuActionState stateRequest, ServerCallContext context)
	{
		ContextMenuAction action = stateRequest.Action;
		ContextMenuActionState state =
			await _contextMenuResource.GetActionStateForPathsAsync(action.Type, action.Paths, context.CancellationToken);

		// The state is sent as its integer value, so the shell has to map it back to the same enum
		// values.
		return new ResponseContextMenuActionState { State = (int)state };
	}

	public override async Task<ResponsePlaceholderOperationTest> TestPlaceholderOperation(RequestPlaceholderOperationTest testRequest, ServerCallContext context)
	{
		// The request is turned into the resource's own argument type before the test runs.
		PlaceholderOperationTestResult result = await _placeholderOperationResource.TestOperationAsync(
			PlaceholderOperationTestArgs.FromRequest(testRequest), context.CancellationToken);

		return new ResponsePlaceholderOperationTest { Result = result };
	}
}
