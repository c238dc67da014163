/*
 * Declares starting and stopping with cancellation, plus logging out to show the login window.
 */
namespace TorneTor;

public interface ICore
{
	Task LogoutAndShowLoginWindowAsync();

	Task StartAsync(CancellationToken cToken);

	Task Stop(CancellationToken cToken);
}
