using System;
using Microsoft.Data.Sqlite;

namespace TorneTor.Utils;

public static class DataReaderUtils
{
    /// <summary>
    /// The parameter is a column ordinal, despite its name; SQL NULL maps to a C# null instead of
    /// throwing.
    /// </summary>
    public static string GetStringOrNull(this SqliteDataReader reader, int row)
    {
        return reader.IsDBNull(row) ? null : reader.GetString(row);
    }

    /// <summary>
    /// Same as above for dates; a NULL column gives a null DateTime.
    /// </summary>
    public static DateTime? GetDateTimeOrNull(this SqliteDataReader reader, int row)
    {
        return reader.IsDBNull(row) ? null : reader.GetDateTime(row);
    }
}
