/*
 * Checks which RegistryType values count as a directory, a file or neither.
 */
using TorneTor.Model.Registry;

namespace TorneTor.Tests.Model;

public class RegistryTypeTests
{
    [Fact]
    public void TenantsCollectionsAndFoldersAreDirectoriesAndDocumentsFiles()
    {
        foreach (var type in new[] { RegistryType.TENANT, RegistryType.Collection, RegistryType.Folder })
        {
            Assert.True(type.IsDirectoryRepresentation());
            Assert.False(type.IsFileRepresentation());
        }

        Assert.True(RegistryType.Document.IsFileRepresentation());
        Assert.False(RegistryType.Document.IsDirectoryRepresentation());

        // These types are neither, so callers that branch on the two checks need a third path.
        foreach (var type in new[] { RegistryType.Unknown, RegistryType.Link, RegistryType.Recents, RegistryType.COMMENT })
        {
            Assert.False(type.IsDirectoryRepresentation());
            Assert.False(type.IsFileRepresentation());
        }
    }
}
