/*
 * Validation attribute that accepts only a DateTime later than the start of the current day.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TorneTor.Tray.Validation
{
    public class DateTimeInFuture : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                // Null and non-DateTime values fail with distinct messages.
                return new ValidationResult("Value is null");
            }

            DateTime dateTime;

            if (value is DateTime dateTimeValue)
            {
                dateTime = dateTimeValue;
            }
            else
            {
                return new ValidationResult("Expected a date time object");
            }

            // The comparison is against midnight today, not against the current time. For example,
            // today at 00:00 gives a difference of zero and fails, while today at 09:00 gives nine
            // hours and passes.
            var diff = dateTime - DateTime.Now.Date;

            if (diff <= TimeSpan.Zero)
            {
                return new ValidationResult("Expected a date in the future");
            }

            return ValidationResult.Success;
        }
    }
}
