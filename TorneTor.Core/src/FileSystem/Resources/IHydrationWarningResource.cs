/*
 * Declares asynchronous warnings for a RegistryEntry: one with a caller-supplied title and
 * message, and one built from a FileSizeLimitExceededException.
 */
using TorneTor.Persistence.Registry;
using TorneTor.FileSystem.Exceptions;

namespace TorneTor.FileSystem.Resources;

public interface IHydrationWarningResource
{
	Task WarnIfNotPinningAsync(RegistryEntry entry, string title, string message, CancellationToken cToken);

	Task WarnFileTooLargeIfNotPinningAsync(RegistryEntry entry, FileSizeLimitExceededException exception, CancellationToken cToken);
}
