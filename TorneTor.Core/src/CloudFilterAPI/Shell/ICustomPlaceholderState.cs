/*
 * Declares custom shell states: PrepareCustomStates is synchronous, while file and folder states
 * are set asynchronously from a CustomPlaceholderStateInfo and a placeholder path.
 */
using Windows.Storage;

namespace TorneTor.CloudFilterAPI.Shell;

public interface ICustomPlaceholderState
{
	void PrepareCustomStates();

	Task SetFileStatesAsync(CustomPlaceholderStateInfo status, string placeHolderPath, CancellationToken cToken);

	Task SetFolderStatesAsync(CustomPlaceholderStateInfo status, string placeHolderPath, CancellationToken cToken);
}
