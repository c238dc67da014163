/*
 * Declares validation for creating documents and folders under a parent entry, which is
 * asynchronous and takes an explicit IRegistryPersistence. Delete and move validation are
 * synchronous, and the move check receives both entries, both paths and a replace flag.
 */
using TorneTor.Persistence.Registry;
using Vanara.PInvoke;
using IO = System.IO;
using static Vanara.PInvoke.NTStatus;

namespace TorneTor.FileSystem.Resources;

public interface IValidationResource
{
	Task ValidateCreateDocumentAsync(IRegistryPersistence registryPersistence, string fileName, RegistryEntry parentEntry, CancellationToken cToken);

	Task ValidateCreateFolderAsync(IRegistryPersistence registryPersistence, string fileName, RegistryEntry parentEntry, CancellationToken cToken);

	void ValidateDelete(RegistryEntry entry);

	void ValidateMove(RegistryEntry movedEntry, RegistryEntry targetEntry, string srcPath, string dstPath, bool replace);
}
