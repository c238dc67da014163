/*
 * Reads fields at the start of a SQLite database file directly from disk, without going through
 * SQLite. One method checks the 16-byte magic header, and the other reads the page size stored
 * right after it. Files are opened read-only with FileShare.ReadWrite, so they can be read while
 * other handles have them open for writing.
 */
using System.Buffers.Binary;
using System.Text;

namespace TorneTor.Persistence.Utils;

public static class SqliteDbUtils
{
    private const int SQLITE_HEADER_LENGTH = 16;
    public const string SQLITE_HEADER = "SQLite format 3\0";

    public static bool HasValidSqliteFormatHeader(string dbFilePath)
    {
        using var fs = File.Open(dbFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A file shorter than the header cannot be a SQLite database.
        if (fs.Length < SQLITE_HEADER_LENGTH)
        {
            return false;
        }

        Span<byte> headerBuffer = stackalloc byte[SQLITE_HEADER_LENGTH];
        // A short read is treated as an invalid header.
        if (fs.Read(headerBuffer) < headerBuffer.Length)
        {
            return false;
        }

        string headerString = Encoding.ASCII.GetString(headerBuffer);
        return headerString == SQLITE_HEADER;
    }

    /// <summary>
    /// Reads the big-endian 16-bit page size at offset 16 and returns 0 when the file ends first;
    /// the header is not checked here.
    /// </summary>
    public static int ReadPageSize(string dbFilePath)
    {
        using var fs = File.Open(dbFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        // Skip the 16-byte header and read the page size
        fs.Seek(SQLITE_HEADER_LENGTH, SeekOrigin.Begin);
        Span<byte> pageSizeBuffer = stackalloc byte[2];
        if (fs.Read(pageSizeBuffer) < pageSizeBuffer.Length)
        {
            return 0;
        }

        // Convert the 2 bytes to the page size (in bytes)
        ushort pageSize = BinaryPrimitives.ReadUInt16BigEndian(pageSizeBuffer);
        return pageSize == 1 ? 65536 : pageSize; // Special case for 65536 page size
        // see https://www.sqlite.org/fileformat.html#:~:text=Every%20valid%20SQLite%20database%20file,be%20a%20power%20of%202.
    }
}
