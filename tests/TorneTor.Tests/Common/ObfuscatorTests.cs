using TorneTor.Utils;

namespace TorneTor.Tests.Common;

public class ObfuscatorTests
{
    [Fact]
    public void PathHashesEachComponentAndKeepsTheSeparators()
    {
        char sep = Path.DirectorySeparatorChar;
        string path = $"{sep}tenant{sep}folder{sep}file.txt";

        string obfuscated = Obfuscator.Path(path, true);

        string[] parts = obfuscated.Split(sep);
        // A leading separator yields an empty first part, so three components give four parts.
        Assert.Equal(4, parts.Length);
        Assert.Equal(string.Empty, parts[0]);
        Assert.Equal(Obfuscator.String("tenant", true), parts[1]);
        Assert.Equal(Obfuscator.String("file.txt", true), parts[3]);
        // The middle component appears as six uppercase hex digits, different from the tenant's
        // hash.
        Assert.Matches("^[0-9A-F]{6}$", parts[2]);
        Assert.NotEqual(parts[1], parts[2]);
    }

    [Fact]
    public void BlankInputStaysUnchangedEvenWhenForced()
    {
        Assert.Equal("  ", Obfuscator.String("  ", true));
    }
}
