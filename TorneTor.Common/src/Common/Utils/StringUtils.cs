namespace TorneTor.Common.Utils;

public static class StringUtils
{
    private static readonly string[] _sizeSuffixes = ["B", "KiB", "MiB", "GiB", "TiB"];

    private const int INDEX_WITH_HIGHER_PRECISION = 3;

    /// <summary>
    /// Returns a readable (human-friendly) file size in an internationalized format.
    /// </summary>
    /// <param name="numBytes">The file size in bytes.</param>
    public static string GetReadableFileSize(ulong numBytes)
    {
        // Values above long.MaxValue wrap to negative in this cast and then format as "0 B".
        return GetReadableFileSize((long)numBytes);
    }

    /// <summary>
    /// Returns a readable (human-friendly) file size in an internationalized format.
    /// </summary>
    /// <param name="numBytes">The file size in bytes.</param>
    public static string GetReadableFileSize(long numBytes)
    {
        // Zero and negative sizes both give "0 B".
        if (numBytes <= 0)
        {
            return "0 B";
        }

        if (numBytes < 1024)
        {
            return $"{numBytes} B";
        }

        // The log base 1024 picks the unit, and the clamp keeps anything of 1024 TiB or more in
        // TiB. For example, 1536 gives index 1, so the result is "2 KiB".
        int unitIndex = Math.Min(
            (int)Math.Floor(Math.Log(numBytes, 1024)),
            _sizeSuffixes.Length - 1
        );
        double displayValue = numBytes / Math.Pow(1024, unitIndex);

        // GiB and TiB get one decimal place, so 1.5 GiB shows as "1.5 GiB" rather than being
        // rounded to whole units.
        string formattedValue = unitIndex >= INDEX_WITH_HIGHER_PRECISION
            ? $"{displayValue:0.0}"
            : $"{displayValue:0}";

        return $"{formattedValue} {_sizeSuffixes[unitIndex]}";
    }
}
