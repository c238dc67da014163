using System;
using Microsoft.Data.Sqlite;

namespace TorneTor.Utils;

public static class DataReaderUtils
{
    /// <summary>
    /// The parameter is a column ordinal; SQL NULL maps to a C# null instead of
    /// throwing.
    /// </summary>
    public static string GetStringOrNull(this SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// Same as above for dates; a NULL column gives a null DateTime.
    /// </summary>
    public static DateTime? GetDateTimeOrNull(this SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
    }
}
