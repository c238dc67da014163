namespace TorneTor.Utils;
public static class StringExtensions
{
    /// <summary>
    /// Indicates whether the specified string is <see langword="null" /> or an <see cref="F:System.String.Empty" /> string.
    /// </summary>
    /// <param name="value">The string to test.</param>
    /// <returns>
    /// <see langword="true" /> if the <paramref name="value" /> parameter is <see langword="null" /> or an empty string (""); otherwise,
    /// <see langword="false" />.</returns>
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    /// <summary>
    /// Indicates whether the specified string is <see langword="null" />, empty, or consists only of white-space characters.
    /// </summary>
    /// <param name="value">The string to test.</param>
    /// <returns>
    /// <see langword="true" /> if the <paramref name="value" /> parameter is <see langword="null" /> or <see cref="F:System.String.Empty" />, or if <paramref name="value" /> consists exclusively of white-space
    /// characters.</returns>
    public static bool IsNullOrWhitespace(this string value) => string.IsNullOrWhiteSpace(value);
}
