/*
 * Provides a reusable option validator that trims the parsed string and adds the given error when
 * the result is empty.
 */
using System.CommandLine;
using System.CommandLine.Parsing;

namespace TorneTor.Utility.Util;
internal static class Validators
{
    public static Action<OptionResult> NonEmptyStringValidator(string errorMessage)
    {
        return optResult => {
            var value = optResult.GetValueOrDefault<string>()?.Trim();
            // "   " trims to "" and gets the error. A null value fails the pattern and adds none.
            if (value is { Length: 0 })
            {
                optResult.AddError(errorMessage);
            }
        };
    }
}
