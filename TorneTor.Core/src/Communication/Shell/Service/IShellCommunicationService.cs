using Grpc.Core;

namespace TorneTor.Communication.Shell.Service;

/// <summary>
///    IPC service implementation.
///    These are service methods that are called by the
///    Shell context menu server.
/// </summary>
public interface IShellCommunicationService
{
	/// <summary>
	/// Handles one context-menu action from the shell and returns nothing.
	/// </summary>
	Task<Empty> PerformContextMenuAction(RequestContextMenuAction actionRequest, ServerCallContext context);
}
