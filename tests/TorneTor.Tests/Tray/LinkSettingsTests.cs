using System.ComponentModel.DataAnnotations;
using TorneTor.Localization;
using TorneTor.Tray.Validation;
using TorneTor.Tray.Windows.PublicLink;

namespace TorneTor.Tests.Tray;

/// <summary>
/// The link creator's rules that need no window: the expiry date check and the text that names
/// the server's password requirements.
/// </summary>
public class LinkSettingsTests
{
    private static bool IsValid(ValidationAttribute attribute, object value)
        => attribute.GetValidationResult(value, new ValidationContext(new object())) == ValidationResult.Success;

    [Fact]
    public void AnExpiryDateIsInTheFutureFromTheNextMomentOfTodayOn()
    {
        var inFuture = new DateTimeInFuture();

        Assert.True(IsValid(inFuture, DateTime.Today.AddDays(1)));
        Assert.True(IsValid(inFuture, DateTime.Today.AddMinutes(1)));
        // Midnight of today and anything before it is not in the future.
        Assert.False(IsValid(inFuture, DateTime.Today));
        Assert.False(IsValid(inFuture, DateTime.Today.AddDays(-1)));
        Assert.False(IsValid(inFuture, null));
        Assert.False(IsValid(inFuture, "2999-01-01"));
    }

    [Fact]
    public void PasswordRequirementsAreNamedInTheirOrderAndUnknownOnesAreLeftOut()
    {
        Assert.Equal(
            Messages.LinkPasswordRequirementDigit + ", " + Messages.LinkPasswordRequirementUpperCase,
            LinkPasswordRequirementLocalization.GetLocalizedRequirements(["digit", "emoji", "uppercase"]));
        Assert.Equal(
            string.Join(", ", Messages.LinkPasswordRequirementLowerCase, Messages.LinkPasswordRequirementSpecial),
            LinkPasswordRequirementLocalization.GetLocalizedRequirements(["lowercase", "special"]));
        Assert.Equal("None", LinkPasswordRequirementLocalization.GetLocalizedRequirements(["emoji"]));
        Assert.Equal("None", LinkPasswordRequirementLocalization.GetLocalizedRequirements([]));
    }
}
