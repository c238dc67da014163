/*
 * Uses reflection to check that every strongly typed resource class in the two resource assemblies
 * finds each of its strings and streams, and that a culture without a translation falls back to
 * the neutral text.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.Reflection;
using System.Resources;
using TorneTor.Localization;

namespace TorneTor.Tests.Localization;

public class ResourceClassTests
{
    [Fact]
    public void EveryMemberOfEveryResourceClassIsFoundInItsEmbeddedResources()
    {
        // A type counts only if StronglyTypedResourceBuilder generated it.
        var classes = new[] { typeof(Messages).Assembly, typeof(TorneTor.Resources.Assets).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => t.GetCustomAttribute<GeneratedCodeAttribute>()?.Tool == "System.Resources.Tools.StronglyTypedResourceBuilder")
            .ToList();
        // These guards stop the filter from silently matching nothing and passing the test below
        // without checking anything.
        Assert.Contains(typeof(Messages), classes);
        Assert.Contains(typeof(TorneTor.Resources.Assets), classes);

        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        // Nonpublic members are included. A null value means the property's key is missing from
        // the embedded resources, and the test reports its full name.
        var missing = classes
            .SelectMany(t => t.GetProperties(flags).Where(p => p.PropertyType == typeof(string) || typeof(Stream).IsAssignableFrom(p.PropertyType)))
            .Where(p => p.GetValue(null) == null)
            .Select(p => $"{p.DeclaringType.FullName}.{p.Name}")
            .ToList();

        Assert.Empty(missing);
    }

    [Fact]
    public void CultureWithoutTranslationFallsBackToTheNeutralString()
    {
        ResourceManager resources = Messages.ResourceManager;

        // de-DE has no translation of About, so the neutral string is returned.
        string translated = resources.GetString(nameof(Messages.About), CultureInfo.GetCultureInfo("de-DE"));

        Assert.Equal(resources.GetString(nameof(Messages.About), CultureInfo.InvariantCulture), translated);
        Assert.Equal("About", translated);
    }
}
