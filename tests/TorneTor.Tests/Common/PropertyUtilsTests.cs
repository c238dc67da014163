/*
 * Loads a temporary appSettings file through PropertyUtils.LoadDeveloperProperties and reads its
 * keys as typed values, with defaults for keys that are missing or cannot be parsed.
 */
using TorneTor.Config;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Common;

/// <summary>
/// Loading writes into the process's appSettings, which the engine's start writes too, so these
/// run in the engine's collection, not beside it.
/// </summary>
[Collection(EngineCollection.Name)]
public class PropertyUtilsTests
{
    [Fact]
    public void LoadedAppSettingsAreReadWithTheirTypes()
    {
        // A unique name keeps parallel runs apart, and the finally block deletes the file.
        string file = Path.Combine(Path.GetTempPath(), $"props-{Guid.NewGuid():N}.config");
        File.WriteAllText(file, """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <appSettings>
                <add key="test.interval" value="250" />
                <add key="test.flag" value=" TRUE " />
                <add key="test.bad" value="yes" />
              </appSettings>
            </configuration>
            """);
        try
        {
            Assert.True(PropertyUtils.LoadDeveloperProperties(file));
            Assert.Equal(250, PropertyUtils.GetIntProperty("test.interval"));
            // " TRUE " still reads as true, so the value is trimmed and its case ignored.
            Assert.True(PropertyUtils.GetBoolValue("test.flag"));
            // "yes" is not a bool, so the given default, true, comes back.
            Assert.True(PropertyUtils.GetBoolValue("test.bad", true));
            // A missing int key gives 0.
            Assert.Equal(0, PropertyUtils.GetIntProperty("test.missing"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void AMissingDeveloperFileLoadsNothing()
    {
        // A path with no file behind it makes the load return false.
        Assert.False(PropertyUtils.LoadDeveloperProperties(Path.Combine(Path.GetTempPath(), "no-such-file.config")));
    }
}
