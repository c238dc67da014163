using System.ComponentModel.DataAnnotations;
using TorneTor.Tray.Validation;

namespace TorneTor.Tests.Tray;

/// <summary>
/// The limit fields of the settings (file size, download and upload rate) take whole numbers of at
/// least their minimum, typed as text.
/// </summary>
public class MinimumIntegerTests
{
    private static bool IsValid(object value)
        => new MinimumInteger(1).GetValidationResult(value, new ValidationContext(new object())) == ValidationResult.Success;

    [Fact]
    public void OnlyTextOfAWholeNumberAtLeastTheMinimumIsALimit()
    {
        Assert.True(IsValid("1"));
        Assert.True(IsValid(" 250 "));
        Assert.True(IsValid("+3"));

        Assert.False(IsValid("0"));
        Assert.False(IsValid("-5"));
        Assert.False(IsValid("1.5"));
        Assert.False(IsValid("1,000"));
        Assert.False(IsValid("99999999999"));
        Assert.False(IsValid(""));
        Assert.False(IsValid(null));
        // The text box's value is text; a number that is not text is not accepted.
        Assert.False(IsValid(5));
    }
}
