/*
 * Validation attribute that accepts a string holding a whole number at or above a set minimum.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace TorneTor.Tray.Validation
{
    public class MinimumInteger : ValidationAttribute
    {
        private readonly int _minimum;

        public MinimumInteger(int minimum) => _minimum = minimum;

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Only strings can pass, so a boxed int fails even when it is large enough.
            // NumberStyles.Integer allows surrounding whitespace and a sign. With a minimum of 3,
            // " 5" passes, while "5.0", "2" and null fail.
            if (value is string integerString &&
                int.TryParse(integerString, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integerValue) &&
                integerValue >= _minimum)
            {
                return ValidationResult.Success;
            }

            return new ValidationResult($"Value must be a whole number of at least {_minimum}");
        }
    }
}
