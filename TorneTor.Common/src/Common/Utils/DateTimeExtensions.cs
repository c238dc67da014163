using System.Runtime.InteropServices.ComTypes;

using Vanara.Extensions;

namespace TorneTor.Common.Utils;

/// <summary>
/// provides some extension methods for converting dates.
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    /// converts a datetime to utc accordingly.
    /// <br/>returns a copy of the <see cref="DateTime"/> converted into a UTC time.
    /// <br/>If used on a Kind == <see cref="DateTimeKind.Unspecified"/>, the <see cref="DateTime"/> is treated
    /// as if it where UTC.
    /// <br/>If used on a Kind == <see cref="DateTimeKind.Local"/>, the <see cref="DateTime"/> is actually converted
    /// from local time into UTC.
    /// </summary>
    /// <param name="dateTime">the <see cref="DateTime"/> instance</param>
    /// <returns>the *new* <see cref="DateTime"/> instance set to <see cref="DateTimeKind.Utc"/>.</returns>
    public static DateTime EnsureUTC(this DateTime dateTime)
    {
        // Local values are really shifted to UTC; Utc and Unspecified values keep their ticks and
        // only get the Utc kind, so an Unspecified 10:00 stays 10:00.
        if (dateTime.Kind == DateTimeKind.Local)
        {
            return dateTime.ToUniversalTime();
        }

        return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
    }

    /// <summary>
    /// Extension method to return a <see cref="FILETIME"/> from a <see cref="DateTime"/> in a *safe* way, i.e.
    /// ensuring to return a valid filetime even if trying to convert from an invalid <see cref="DateTime"/>.
    /// Also assuming UTC if kind of the <see cref="DateTime"/> is <see cref="DateTimeKind.Unspecified"/> (instead of causing the code to crash).
    /// </summary>
    /// <param name="dateTime">the dateTime this method is applied on</param>
    /// <returns>a valid <see cref="FILETIME"/> representing the <see cref="DateTime"/></returns>
    public static FILETIME SafeToFileTime(this DateTime dateTime)
    {
        try
        {
            // A value outside the FILETIME range can throw here, for example a date before 1601.
            return dateTime.ToFileTimeStruct();
        }
        catch
        {
            // On failure the current UTC time is returned, so the caller always gets a usable
            // timestamp, though it no longer matches the input.
            return DateTime.UtcNow.ToFileTimeStruct();
        }
    }

    /// <summary>
    /// Extension method to return a <see cref="FILETIME"/> from a <see cref="DateTime"/> (nullable version)
    /// in a *safe* way, i.e. ensuring to return a valid filetime even if trying to convert from an invalid <see cref="DateTime"/>.
    /// Also assuming UTC if kind of the <see cref="DateTime"/> is <see cref="DateTimeKind.Unspecified"/> (instead of causing the code to crash).
    /// </summary>
    /// <param name="dateTime">the dateTime this method is applied on</param>
    /// <returns>a valid <see cref="FILETIME"/> representing the <see cref="DateTime"/></returns>
    public static FILETIME SafeToFileTime(this DateTime? dateTime)
    {
        // A null date is treated as the current UTC time, the same fallback used when conversion
        // fails.
        return SafeToFileTime(dateTime ?? DateTime.UtcNow);
    }
}
