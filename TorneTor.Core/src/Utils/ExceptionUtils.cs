/*
 * Classifies exceptions for error handling: transient I/O failures, lost network connections,
 * specific forbidden responses and placeholder errors, and transient SQLite errors.
 * ExceptionToString numbers the inner exceptions of an aggregate. The checks unwrap nesting
 * differently: IsTransientIOError descends only into AggregateException children, and
 * IsConnectionError follows only InnerException.
 */
using System.Net.Sockets;
using TorneTor.Rest.Utils;

namespace TorneTor.Utils
{
    public static class ExceptionUtils
    {
        /// <summary>
        /// Reference: https://learn.microsoft.com/en-us/dotnet/api/microsoft.windows.cloudfilters.cfexception.humanreadablecode
        /// </summary>
        public static bool IsTransientIOError(this Exception e)
        {
            // Null is never transient and access-denied file-system exceptions always are. An
            // AggregateException is transient if any inner exception is, checked recursively;
            // other types fall through to the HResult and Win32 checks.
            switch (e)
            {
                case null:
                    return false;
                // Exceptions are known to occur if the file/folder is in use, so transient like sharing violations
                case FileSystem.Exceptions.FileSystemEntryAccessDeniedException:
                    return true;
                case AggregateException ae:
                    return ae.InnerExceptions?.Any(IsTransientIOError) ?? false;
            }

            // Known transient, with x64 build @ Win 11: -2147024891 (E_ACCESSDENIED)
            if (e.HResult is -2147024891 or -1072885809)
                return true;

            // Only the sharing, oplock, access-denied and cloud-file in-use or timeout codes count
            // as transient.
            var win32Error = Vanara.PInvoke.Win32Error.FromException(e);
            return win32Error == Vanara.PInvoke.Win32Error.ERROR_SHARING_VIOLATION
                   || win32Error == Vanara.PInvoke.Win32Error.ERROR_OPLOCK_NOT_GRANTED
                   || win32Error == Vanara.PInvoke.Win32Error.ERROR_ACCESS_DENIED
                   || win32Error == Vanara.PInvoke.Win32Error.ERROR_CLOUD_FILE_IN_USE
                   || win32Error == Vanara.PInvoke.Win32Error.ERROR_CLOUD_FILE_REQUEST_TIMEOUT;
        }

        /// <summary>
        /// Determines whether the exception could have been caused by a loss of (Web|Sockets) Http connection.
        /// </summary>
        public static bool IsConnectionError(this Exception e) => IsNotConnectedException(e);

        /// <summary>
        /// Recursive
        /// </summary>
        private static bool IsNotConnectedException(Exception e)
        {
            // Checks run in order, and the first match decides. Placeholder network-unavailable,
            // connection-type HttpRequestException, socket errors other than OperationAborted and
            // NotConnectedException return true; anything else recurses into InnerException and
            // ends with false after the last one.
            if (e is null)
            {
                return false;
            }

            // A cancellation at an outer level hides any connection error nested inside it.
            if (e is OperationCanceledException)
            {
                return false; // Wait for the cancel
            }

            // Can occur when cloud file placeholder changes state to non standard hydration, i.e. 'PinState: Unspecified, HydrationType: Full'
            if (e is CloudFilterAPI.Placeholders.PlaceholderException placeholderException
                && placeholderException.Result == Vanara.PInvoke.HRESULT.HRESULT_FROM_WIN32(Vanara.PInvoke.Win32Error.ERROR_CLOUD_FILE_NETWORK_UNAVAILABLE))
                return true;

            if (e is HttpRequestException httpRequestException && HttpRequestExceptionExtensions.IsConnectionError(httpRequestException))
            {
                return true;
            }

            if (e is SocketException socketException && socketException.SocketErrorCode != SocketError.OperationAborted)
            {
                return true;
            }

            if (e is Rest.Exceptions.NotConnectedException)
            {
                return true;
            }

            return IsNotConnectedException(e.InnerException); //Catch the expected 'System.Net.Http.HttpRequestException'
        }

        public static bool IsDatevTouched(Rest.Exceptions.ForbiddenException forbiddenException)
        {
            // Code 323 qualifies on its own; code 300 qualifies only when the message contains
            // "datev", ignoring case.
            var errorResponse = forbiddenException?.ErrorResponse;
            if (errorResponse is null)
                return false;

            return errorResponse.Code == 323
                   || errorResponse.Code == 300 && forbiddenException.Message.Contains("datev", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares against the NT status for insufficient cloud-file resources, converted to an
        /// HRESULT.
        /// </summary>
        public static bool IsInsufficientDiskSpaceException(CloudFilterAPI.Placeholders.PlaceholderException placeholderException) =>
            placeholderException.Result == Vanara.PInvoke.HRESULT.HRESULT_FROM_NT(CloudFilterAPI.CFNTStatus.STATUS_CLOUD_FILE_INSUFFICIENT_RESOURCES);

        public static string ExceptionToString(Exception e)
        {
            ArgumentNullException.ThrowIfNull(e, nameof(e));

            if (e is not AggregateException ae)
                return e.ToString();

            // Example: two inner exceptions yield this header followed by "-- Inner Exception 1
            // --" and "-- Inner Exception 2 --" sections, each with that exception's full
            // ToString.
            var message = new System.Text.StringBuilder("AggregateException occurred: " + e.Message);

            if (ae.InnerExceptions == null || ae.InnerExceptions.Count == 0)
            {
                message.Append("\nNo inner exceptions.");
                return message.ToString();
            }

            for (var i = 0; i < ae.InnerExceptions.Count; i++)
            {
                var innerException = ae.InnerExceptions[i];

                message.Append($"\n-- Inner Exception {i + 1} --\n{innerException}");
            }

            return message.ToString();
        }

        /// <summary>
        /// Only these five primary result codes count as transient; any other code returns false.
        /// </summary>
        public static bool IsTransientSqliteIoError(Microsoft.Data.Sqlite.SqliteException sqliteException)
        {
            // Ref: https://www.sqlite.org/rescode.html#ioerr
            return sqliteException.SqliteErrorCode
                is SQLitePCL.raw.SQLITE_BUSY
                or SQLitePCL.raw.SQLITE_LOCKED
                or SQLitePCL.raw.SQLITE_NOMEM
                or SQLitePCL.raw.SQLITE_IOERR
                or SQLitePCL.raw.SQLITE_CANTOPEN;
        }
    }
}
