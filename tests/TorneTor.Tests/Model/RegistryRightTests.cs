/*
 * Checks how RegistryRight names map to flag values: four ordered rights, each containing the
 * weaker ones.
 */
using TorneTor.Model.Registry;

namespace TorneTor.Tests.Model;

public class RegistryRightTests
{
    [Fact]
    public void TimelineRightsAreOrderedAndEachHoldsTheWeakerOnes()
    {
        RegistryRight[] rights = ["viewer".FromString(), "editor".FromString(), "manager".FromString(), "owner".FromString()];

        Assert.Equal([RegistryRight.VIEWER, RegistryRight.EDIT, RegistryRight.MANAGE, RegistryRight.OWNER], rights);
        for (int i = 1; i < rights.Length; i++)
        {
            Assert.True((int)rights[i] > (int)rights[i - 1]);
            // Each right includes every bit of the previous one, so rights[i] & rights[i - 1]
            // gives back rights[i - 1].
            Assert.Equal(rights[i - 1], rights[i] & rights[i - 1]);
        }

        // A removed share grants nothing, and an unknown name is no right at all.
        Assert.NotEqual(RegistryRight.VIEWER, "unset".FromString() & RegistryRight.VIEWER);
        // "unset" ranks below VIEWER, and "admin" maps to NONE.
        Assert.True((int)"unset".FromString() < (int)RegistryRight.VIEWER);
        Assert.Equal(RegistryRight.NONE, "admin".FromString());
    }
}
